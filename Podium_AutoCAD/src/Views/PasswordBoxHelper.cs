/*
 * Keeps a PasswordBox's Password in sync with a bindable attached string property in both
 * directions. Setting Attach to true subscribes to the box's PasswordChanged event, and each edit
 * is copied into the attached Password property. A value arriving from a binding goes through
 * OnPasswordPropertyChanged into the box. The private IsUpdating flag tells the change callback
 * when a new value came from the box itself, so the callback does not write it back.
 */
using System.Windows;
using System.Windows.Controls;

/// <summary>
/// Helper providing attached properties for PasswordBox MVVM binding.
/// </summary>
/// <remarks>
/// <para>Password property: Binds a string to PasswordBox.Password (normally not bindable in WPF).</para>
/// <para>Attach property: Enables binding for this PasswordBox.</para>
/// <para>IsUpdating: Internal flag to prevent event recursion.</para>
/// <para>PasswordChanged: Callback when Password property changes (from ViewModel).</para>
/// <para>Attach: Subscribes to PasswordChanged event to sync back to ViewModel.</para>
/// </remarks>
namespace Podium_AutoCAD.Views
{
    public static class PasswordBoxHelper
    {
        /// <summary>
        /// Defaults to an empty string; every change runs OnPasswordPropertyChanged.
        /// </summary>
        public static readonly DependencyProperty PasswordProperty =
            DependencyProperty.RegisterAttached(
                "Password",
                typeof(string),
                typeof(PasswordBoxHelper),
                new FrameworkPropertyMetadata(
                    string.Empty,
                    OnPasswordPropertyChanged));

        /// <summary>
        /// A change from false to true subscribes the handler, and a change from true to false
        /// unsubscribes it.
        /// </summary>
        public static readonly DependencyProperty AttachProperty =
            DependencyProperty.RegisterAttached(
                "Attach",
                typeof(bool),
                typeof(PasswordBoxHelper),
                new PropertyMetadata(false, Attach));

        /// <summary>
        /// Private flag, true only while PasswordBox_PasswordChanged copies the box's text into the
        /// Password property.
        /// </summary>
        private static readonly DependencyProperty IsUpdatingProperty =
            DependencyProperty.RegisterAttached(
                "IsUpdating",
                typeof(bool),
                typeof(PasswordBoxHelper));

        public static void SetAttach(DependencyObject dp, bool value)
        {
            dp.SetValue(AttachProperty, value);
        }

        public static bool GetAttach(DependencyObject dp)
        {
            return (bool)dp.GetValue(AttachProperty);
        }

        public static string GetPassword(DependencyObject dp)
        {
            return (string)dp.GetValue(PasswordProperty);
        }

        public static void SetPassword(DependencyObject dp, string value)
        {
            dp.SetValue(PasswordProperty, value);
        }

        private static bool GetIsUpdating(DependencyObject dp)
        {
            return (bool)dp.GetValue(IsUpdatingProperty);
        }

        private static void SetIsUpdating(DependencyObject dp, bool value)
        {
            dp.SetValue(IsUpdatingProperty, value);
        }

        private static void OnPasswordPropertyChanged(
            DependencyObject sender,
            DependencyPropertyChangedEventArgs e)
        {
            if (sender is PasswordBox passwordBox)
            {
                // Detaching first stops the assignment below from raising the handler, and
                // re-adding afterwards leaves exactly one subscription. The handler is added here
                // even if Attach was never set.
                passwordBox.PasswordChanged -= PasswordBox_PasswordChanged;

                // When the change came from the box, its text already holds this value.
                if (!GetIsUpdating(passwordBox))
                {
                    passwordBox.Password = (string)e.NewValue;
                }

                passwordBox.PasswordChanged += PasswordBox_PasswordChanged;
            }
        }

        private static void Attach(
            DependencyObject sender,
            DependencyPropertyChangedEventArgs e)
        {
            if (sender is PasswordBox passwordBox)
            {
                // Removes the handler only if the box was attached before, so the handler is never
                // removed twice.
                if ((bool)e.OldValue)
                {
                    passwordBox.PasswordChanged -= PasswordBox_PasswordChanged;
                }

                if ((bool)e.NewValue)
                {
                    passwordBox.PasswordChanged += PasswordBox_PasswordChanged;
                }
            }
        }

        private static void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (sender is PasswordBox passwordBox)
            {
                // Set flag to prevent recursive loop when setting Password property
                SetIsUpdating(passwordBox, true);
                // This triggers OnPasswordPropertyChanged at once, which sees the flag and leaves
                // the box's text as it is.
                SetPassword(passwordBox, passwordBox.Password);
                SetIsUpdating(passwordBox, false);
            }
        }
    }
}
