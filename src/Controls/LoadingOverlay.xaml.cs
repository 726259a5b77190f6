/*
 * A WPF overlay that is shown while IsLoading is true and spins a rotation storyboard whenever it
 * is visible. With IsGlobal set, it mirrors the shared LoadingService: it subscribes on Loaded or
 * when IsGlobal is turned on while loaded, and unsubscribes on Unloaded. Service events raised off
 * the UI thread are posted to the dispatcher. A blank Message falls back to the default text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using OBRENEX.Services;

namespace OBRENEX.Controls
{
    public partial class LoadingOverlay : UserControl
    {
        /// <summary>
        /// WPF runs the callback only when the value changes, so LoadingText shows its markup text
        /// until Message is first set.
        /// </summary>
        public static readonly DependencyProperty MessageProperty =
            DependencyProperty.Register(
                nameof(Message),
                typeof(string),
                typeof(LoadingOverlay),
                new PropertyMetadata("Loading data...", OnMessageChanged));

        /// <summary>
        /// The callback only fires on change, so the initial Visibility comes from the markup, not
        /// from this default of false.
        /// </summary>
        public static readonly DependencyProperty IsLoadingProperty =
            DependencyProperty.Register(
                nameof(IsLoading),
                typeof(bool),
                typeof(LoadingOverlay),
                new PropertyMetadata(false, OnIsLoadingChanged));

        /// <summary>
        /// Read at Loaded time; turning it on afterwards is handled by OnIsGlobalChanged.
        /// </summary>
        public static readonly DependencyProperty IsGlobalProperty =
            DependencyProperty.Register(
                nameof(IsGlobal),
                typeof(bool),
                typeof(LoadingOverlay),
                new PropertyMetadata(false, OnIsGlobalChanged));

        private Storyboard? _spinStoryboard;

        public string Message
        {
            get => (string)GetValue(MessageProperty);
            set => SetValue(MessageProperty, value);
        }

        public bool IsLoading
        {
            get => (bool)GetValue(IsLoadingProperty);
            set => SetValue(IsLoadingProperty, value);
        }

        public bool IsGlobal
        {
            get => (bool)GetValue(IsGlobalProperty);
            set => SetValue(IsGlobalProperty, value);
        }

        public LoadingOverlay()
        {
            InitializeComponent();
            // Must come after InitializeComponent, because the animation targets the
            // SpinnerRotation element created by the markup.
            SetupAnimation();

            // Subscribe to global loading service when loaded
            Loaded += LoadingOverlay_Loaded;
            Unloaded += LoadingOverlay_Unloaded;
            IsVisibleChanged += LoadingOverlay_IsVisibleChanged;
        }

        private void SetupAnimation()
        {
            // One full turn every 0.9 seconds, repeated until StopSpinner is called.
            var animation = new DoubleAnimation
            {
                From = 0,
                To = 360,
                Duration = TimeSpan.FromSeconds(0.9),
                RepeatBehavior = RepeatBehavior.Forever
            };

            _spinStoryboard = new Storyboard();
            _spinStoryboard.Children.Add(animation);

            // The target is set as an object reference, so the storyboard is started without a
            // name scope.
            Storyboard.SetTarget(animation, SpinnerRotation);
            Storyboard.SetTargetProperty(animation, new PropertyPath(RotateTransform.AngleProperty));
        }

        private void LoadingOverlay_Loaded(object? sender, RoutedEventArgs e)
        {
            if (IsGlobal)
            {
                // The handler is added only if IsGlobal is already true when the control loads.
                LoadingService.Instance.LoadingStateChanged += OnGlobalLoadingStateChanged;
                UpdateFromGlobalState(LoadingService.Instance.IsLoading, LoadingService.Instance.Message);
            }
        }

        private void LoadingOverlay_Unloaded(object? sender, RoutedEventArgs e)
        {
            if (IsGlobal)
            {
                // Removing the handler keeps the shared service's event from holding a reference
                // to an unloaded overlay.
                LoadingService.Instance.LoadingStateChanged -= OnGlobalLoadingStateChanged;
            }

            StopSpinner();
        }

        private void LoadingOverlay_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Because IsLoading switches Visibility, this starts and stops the spinner as loading
            // begins and ends.
            if ((bool)e.NewValue)
            {
                StartSpinner();
            }
            else
            {
                StopSpinner();
            }
        }

        private void StartSpinner()
        {
            try
            {
                _spinStoryboard?.Begin();
            }
            catch
            {
                // Ignore animation errors
            }
        }

        private void StopSpinner()
        {
            try
            {
                _spinStoryboard?.Stop();
            }
            catch
            {
                // Ignore animation errors
            }
        }

        private void OnGlobalLoadingStateChanged(bool isLoading, string? message)
        {
            // The service may raise its event from any thread; BeginInvoke queues the update
            // without waiting for it.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => UpdateFromGlobalState(isLoading, message)));
                return;
            }

            UpdateFromGlobalState(isLoading, message);
        }

        private void UpdateFromGlobalState(bool isLoading, string? message)
        {
            IsLoading = isLoading;
            // A null or blank message leaves the previous text in place, so only the loading state
            // changes.
            if (!string.IsNullOrWhiteSpace(message))
            {
                Message = message!;
            }
        }

        private static void OnMessageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is LoadingOverlay overlay)
            {
                var value = e.NewValue as string;
                overlay.LoadingText.Text = string.IsNullOrWhiteSpace(value)
                    ? "Loading data..."
                    : value;
            }
        }

        private static void OnIsLoadingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is LoadingOverlay overlay)
            {
                var isLoading = (bool)e.NewValue;
                // Collapsed takes the overlay out of layout and fires IsVisibleChanged, which
                // stops the spinner.
                overlay.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private static void OnIsGlobalChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is LoadingOverlay overlay)
            {
                // Runs only when IsGlobal is turned on while the control is loaded. Removing the
                // handler before adding it prevents a double subscription if Loaded has already
                // subscribed. Turning IsGlobal off does not unsubscribe.
                if ((bool)e.NewValue && overlay.IsLoaded)
                {
                    LoadingService.Instance.LoadingStateChanged -= overlay.OnGlobalLoadingStateChanged;
                    LoadingService.Instance.LoadingStateChanged += overlay.OnGlobalLoadingStateChanged;
                    overlay.UpdateFromGlobalState(LoadingService.Instance.IsLoading, LoadingService.Instance.Message);
                }
            }
        }
    }
}
