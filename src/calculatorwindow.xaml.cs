/*
 * Runs a calculator window that can compute in two ways. With the operator buttons, Operator_Click
 * saves the shown number and symbol, the next digits replace the display, and Evaluate combines
 * the two when = or another operator is pressed. Typed keys instead append digits and operator
 * symbols as text, and with no operator pending Equals_Click passes that text to
 * CalculateExpression, which evaluates it through DataTable.Compute. Every handler reads and
 * updates the same display text and state fields, so each must leave the entry flags consistent
 * for whichever handler runs next.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Globalization;

namespace OBRENEX;

public partial class CalculatorWindow : Window
{
    /// <summary>
    /// Symbol taken from the pressed operator button's content, or empty when no button operation
    /// is waiting for its right operand.
    /// </summary>
    private string _pendingOperator = string.Empty;
    /// <summary>
    /// Running memory total; Clear_Click leaves it untouched, so only MemoryClear_Click resets it.
    /// </summary>
    private double _memoryValue;
    /// <summary>
    /// When true, the next digit replaces the display instead of being appended, as after an
    /// operator, a result or a recall.
    /// </summary>
    private bool _isNewEntry = true;
    /// <summary>
    /// Left operand of the pending operation; after Evaluate it holds the result, so pressing
    /// another operator chains from it.
    /// </summary>
    private double _pendingValue;
    /// <summary>
    /// Marks that the display shows a finished result, so AppendText empties it before the next
    /// input.
    /// </summary>
    private bool _justCalculated = false;

    public CalculatorWindow()
    {
        InitializeComponent();
    }

    private double DisplayValue
    {
        get
        {
            // Text that does not parse as one invariant-culture number, such as "Error" or a typed
            // "3+4", reads as 0.
            return double.TryParse(DisplayTextBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : 0;
        }
    }

    private void SetDisplay(double value)
    {
        // G15 keeps at most 15 significant digits, which hides most binary rounding noise, e.g.
        // 0.1+0.2 shows as 0.3.
        DisplayTextBox.Text = value.ToString("G15", CultureInfo.InvariantCulture);
        _isNewEntry = true;
        _justCalculated = true;
    }

    private void SetDisplay(string text)
    {
        DisplayTextBox.Text = text;
        _isNewEntry = false;
        _justCalculated = false;
    }

    private void AppendText(string value)
    {
        if (_justCalculated)
        {
            DisplayTextBox.Text = string.Empty;
            _justCalculated = false;
        }

        // A lone "0" is replaced, so typing 0 then 5 gives "5" rather than "05".
        if (_isNewEntry || DisplayTextBox.Text == "0")
        {
            DisplayTextBox.Text = value;
            _isNewEntry = false;
            return;
        }

        DisplayTextBox.Text += value;
    }

    private void Number_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button)
        {
            AppendText(button.Content.ToString()!);
        }
    }

    private void Decimal_Click(object sender, RoutedEventArgs e)
    {
        // Starting a fresh entry with the decimal button yields "0." so the number never begins
        // with a bare point.
        if (_isNewEntry)
        {
            DisplayTextBox.Text = "0.";
            _isNewEntry = false;
            return;
        }

        // The check covers the whole display text, so only one point can be added by this button
        // even when typed text holds several numbers.
        if (!DisplayTextBox.Text.Contains("."))
        {
            DisplayTextBox.Text += ".";
        }
    }

    private void UpdateExpressionText()
    {
        if (!string.IsNullOrEmpty(_pendingOperator))
        {
            // Uses default interpolation formatting, so the number follows the current culture
            // rather than the invariant format used in the display.
            ExpressionTextBlock.Text = $"{_pendingValue} {_pendingOperator}";
            return;
        }

        ExpressionTextBlock.Text = string.Empty;
    }

    private void Operator_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button)
        {
            // Chains operations: for 2 + 3 then ×, the typed 3 triggers Evaluate to show 5 and ×
            // waits on 5. Pressing two operators in a row only replaces the symbol.
            if (!_isNewEntry && !string.IsNullOrEmpty(_pendingOperator))
            {
                Evaluate();
            }

            _pendingValue = DisplayValue;
            _pendingOperator = button.Content.ToString()!;
            _isNewEntry = true;
            _justCalculated = false;
            UpdateExpressionText();
        }
    }

    private void Evaluate()
    {
        if (string.IsNullOrEmpty(_pendingOperator))
        {
            return;
        }

        double left = _pendingValue;
        double right = DisplayValue;
        // An unrecognised symbol leaves the right operand as the result.
        double result = right;

        switch (_pendingOperator)
        {
            case "+":
                result = left + right;
                break;
            case "-":
                result = left - right;
                break;
            case "×":
                result = left * right;
                break;
            case "÷":
                // Dividing by zero gives 0 instead of infinity.
                result = right == 0 ? 0 : left / right;
                break;
            case "%":
                // Takes right percent of left, e.g. 200 % 15 gives 30.
                result = left * right / 100;
                break;
        }

        ExpressionTextBlock.Text = $"{left} {_pendingOperator} {right}";
        DisplayTextBox.Text = result.ToString("G15", CultureInfo.InvariantCulture);
        _pendingOperator = string.Empty;
        _pendingValue = result;
        _isNewEntry = true;
        _justCalculated = true;
    }

    private void Equals_Click(object sender, RoutedEventArgs e)
    {
        // A pending button operation takes precedence; the display then holds only the right
        // operand, not an expression.
        if (!string.IsNullOrEmpty(_pendingOperator))
        {
            Evaluate();
            return;
        }

        CalculateExpression();
    }

    private void CalculateExpression()
    {
        if (string.IsNullOrWhiteSpace(DisplayTextBox.Text))
        {
            return;
        }

        try
        {
            // Maps the display symbols to the operators that DataTable expressions accept.
            string expression = DisplayTextBox.Text.Replace("×", "*").Replace("÷", "/");
            var table = new System.Data.DataTable();
            // The result's runtime type depends on the expression, so the branches below convert
            // double, decimal or anything else to double.
            object result = table.Compute(expression, string.Empty);
            if (result is double doubleValue)
            {
                SetDisplay(doubleValue);
            }
            else if (result is decimal decimalValue)
            {
                SetDisplay((double)decimalValue);
            }
            else
            {
                SetDisplay(Convert.ToDouble(result));
            }
        }
        catch
        {
            // Any failure, such as a malformed expression, shows "Error"; with the new-entry flag
            // set, the next digit replaces it.
            DisplayTextBox.Text = "Error";
            _isNewEntry = true;
            _justCalculated = false;
        }
        finally
        {
            // Runs on success and failure alike, so no button operation survives an expression
            // evaluation.
            _pendingOperator = string.Empty;
            _pendingValue = 0;
        }
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        DisplayTextBox.Text = "0";
        ExpressionTextBlock.Text = string.Empty;
        _pendingOperator = string.Empty;
        _pendingValue = 0;
        _isNewEntry = true;
        _justCalculated = false;
    }

    /// <summary>
    /// Only the display is reset; a pending operator and its left operand stay, so 8 + 5, CE, 3, =
    /// gives 11.
    /// </summary>
    private void ClearEntry_Click(object sender, RoutedEventArgs e)
    {
        DisplayTextBox.Text = "0";
        _isNewEntry = true;
    }

    private void Backspace_Click(object sender, RoutedEventArgs e)
    {
        // While typing, drops the last character, so "12" becomes "1"; a single character or a
        // shown result resets to "0".
        if (!_isNewEntry && DisplayTextBox.Text.Length > 1)
        {
            DisplayTextBox.Text = DisplayTextBox.Text.Substring(0, DisplayTextBox.Text.Length - 1);
            return;
        }

        DisplayTextBox.Text = "0";
        _isNewEntry = true;
    }

    private void ToggleSign_Click(object sender, RoutedEventArgs e)
    {
        // Zero is skipped to avoid showing "-0"; unparseable text also reads as 0 and is left
        // unchanged.
        if (DisplayValue != 0)
        {
            DisplayTextBox.Text = (-DisplayValue).ToString("G15", CultureInfo.InvariantCulture);
        }
    }

    private void Percent_Click(object sender, RoutedEventArgs e)
    {
        // Divides the shown value by 100, e.g. 50 becomes 0.5, and marks it finished so the next
        // digit starts a new number.
        DisplayTextBox.Text = (DisplayValue / 100).ToString("G15", CultureInfo.InvariantCulture);
        _isNewEntry = true;
    }

    private void MemoryClear_Click(object sender, RoutedEventArgs e)
    {
        _memoryValue = 0;
    }

    private void MemoryRecall_Click(object sender, RoutedEventArgs e)
    {
        // Replaces the display, and the next digit starts a new number rather than extending the
        // recalled one.
        DisplayTextBox.Text = _memoryValue.ToString("G15", CultureInfo.InvariantCulture);
        _isNewEntry = true;
    }

    private void MemoryAdd_Click(object sender, RoutedEventArgs e)
    {
        // Adds the shown value, with unparseable text counting as 0.
        _memoryValue += DisplayValue;
        _isNewEntry = true;
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Keyboard operators go into the display as text through AppendText, building an
        // expression for CalculateExpression rather than using Operator_Click. Keys not listed
        // here stay unhandled.
        switch (e.Key)
        {
            case Key.D0:
            case Key.NumPad0:
                AppendText("0");
                e.Handled = true;
                break;
            case Key.D1:
            case Key.NumPad1:
                AppendText("1");
                e.Handled = true;
                break;
            case Key.D2:
            case Key.NumPad2:
                AppendText("2");
                e.Handled = true;
                break;
            case Key.D3:
            case Key.NumPad3:
                AppendText("3");
                e.Handled = true;
                break;
            case Key.D4:
            case Key.NumPad4:
                AppendText("4");
                e.Handled = true;
                break;
            case Key.D5:
            case Key.NumPad5:
                AppendText("5");
                e.Handled = true;
                break;
            case Key.D6:
            case Key.NumPad6:
                AppendText("6");
                e.Handled = true;
                break;
            case Key.D7:
            case Key.NumPad7:
                AppendText("7");
                e.Handled = true;
                break;
            case Key.D8:
            case Key.NumPad8:
                AppendText("8");
                e.Handled = true;
                break;
            case Key.D9:
            case Key.NumPad9:
                AppendText("9");
                e.Handled = true;
                break;
            case Key.OemPlus:
                // The OemPlus key types "+" only with Shift held; unshifted it acts as =.
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                {
                    AppendText("+");
                }
                else
                {
                    // The called handlers ignore sender and arguments, so passing nulls here is
                    // harmless.
                    Equals_Click(null!, null!);
                }
                e.Handled = true;
                break;
            case Key.Add:
                AppendText("+");
                e.Handled = true;
                break;
            case Key.OemMinus:
            case Key.Subtract:
                AppendText("-");
                e.Handled = true;
                break;
            // Appends the display's × symbol, which CalculateExpression converts to * before
            // evaluating.
            case Key.Multiply:
                AppendText("×");
                e.Handled = true;
                break;
            case Key.Divide:
                AppendText("÷");
                e.Handled = true;
                break;
            case Key.Decimal:
            case Key.OemPeriod:
                AppendText(".");
                e.Handled = true;
                break;
            // Enter evaluates as the = button does: a pending button operator first, else the typed
            // expression.
            case Key.Enter:
                Equals_Click(null!, null!);
                e.Handled = true;
                break;
            case Key.Back:
                Backspace_Click(null!, null!);
                e.Handled = true;
                break;
            case Key.Delete:
                // Delete clears everything except memory, like the C button.
                Clear_Click(null!, null!);
                e.Handled = true;
                break;
            case Key.Escape:
                Close();
                e.Handled = true;
                break;
        }
    }
}
