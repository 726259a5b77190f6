/*
 * Edits an existing customer in place. The constructor shows the customer's fields, with both
 * amounts formatted to two decimals. Update checks that name and phone are present and that both
 * amounts parse, then writes every field back to the same object, saves it through CustomerService
 * and closes with a true result. Cancel closes with false.
 */
using System;
using System.Windows;
using OBRENEX.Models;
using OBRENEX.Services;

namespace OBRENEX.Views
{
    public partial class EditCustomerWindow : Window
    {
        private readonly Customer _customer;
        private readonly CustomerService? _customerService;

        public EditCustomerWindow(Customer customer)
        {
            InitializeComponent();
            _customer = customer;
            _customerService = new CustomerService();
            DemoMode.ProtectUpdateButton(UpdateButton);

            NameBox.Text = customer.Name;
            PhoneBox.Text = customer.PhoneNumber;
            CityBox.Text = customer.City;
            // "F2" gives two decimal places, so 12.5 is shown as 12.50.
            CurrentCreditBox.Text = customer.CurrentCredit.ToString("F2");
            RemainingBalanceBox.Text = customer.RemainingBalance.ToString("F2");
        }

        private void Update_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(NameBox.Text) || string.IsNullOrWhiteSpace(PhoneBox.Text))
            {
                MessageBox.Show("Name and Phone are required.");
                return;
            }

            // City is optional. If either amount fails to parse, for example "abc", the handler
            // returns before any field is changed, so the caller's object is left as it was.
            if (!decimal.TryParse(CurrentCreditBox.Text, out var credit) || !decimal.TryParse(RemainingBalanceBox.Text, out var balance))
            {
                MessageBox.Show("Current Credit and Remaining Balance must be valid numbers.");
                return;
            }

            _customer.Name = NameBox.Text.Trim();
            _customer.PhoneNumber = PhoneBox.Text.Trim();
            _customer.City = CityBox.Text.Trim();

            // Both amounts were checked above before anything was written.
            _customer.CurrentCredit = credit;
            _customer.RemainingBalance = balance;

            // The caller's Customer has already been changed by this point; this call stores those
            // changes.
            _customerService!.UpdateCustomer(_customer);
            MessageBox.Show("Customer updated successfully!");
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Fields are written only in Update_Click, so cancelling leaves the passed customer
            // unchanged.
            DialogResult = false;
            Close();
        }
    }
}
