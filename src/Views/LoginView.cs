/*
 * A sign-in panel that collects a username and password, sends them through
 * AsyncRequests.SubmitRequestAsync, and runs the succeeded callback list when the result reports
 * success. Before each attempt QuotaWindow is asked whether a cooldown is still running. A failed
 * attempt consumes quota and may start a new cooldown, while success resets it. The password sits
 * in either a masked box or a plain text box depending on passwordRevealed, and toggling copies
 * the text across. A second button path fetches an account through RemoteApi and shares the same
 * success and error display.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Views;

public sealed partial class LoginView : UserControl
{
    /// <summary>
    /// Multicast list of callbacks run after a successful sign-in or account fetch. It is null
    /// while nobody is subscribed, which is why it is invoked with ?.Invoke.
    /// </summary>
    private EventHandler succeededHandlers;

    /// <summary>
    /// True while the plain PasswordTextBox holds the password instead of the masked PasswordInput;
    /// GetPassword and the reveal toggle both branch on it.
    /// </summary>
    private bool passwordRevealed;

    public LoginView()
    {
        InitializeComponent();
        // When no image comes back, the logo is collapsed so it takes no layout space.
        ImageSource logo = ImageLoader.LoadImage(StringDecoder2.ResolveString(1901878063));
        if (logo != null)
        {
            LogoImage.Source = logo;
        }
        else
        {
            LogoImage.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Lock-free add: combine onto a snapshot and publish it with CompareExchange. If another
    /// thread changed the list in between, the returned value differs from the snapshot and the
    /// loop retries on the newer list, so no subscription is lost.
    /// </summary>
    public void AddSucceeded(EventHandler e)
    {
        EventHandler eventHandler = succeededHandlers;
        EventHandler eventHandler2;
        do
        {
            eventHandler2 = eventHandler;
            EventHandler value = (EventHandler)System.Delegate.Combine(eventHandler2, e);
            eventHandler = System.Threading.Interlocked.CompareExchange(ref succeededHandlers, value, eventHandler2);
        }
        while ((object)eventHandler != eventHandler2);
    }

    /// <summary>
    /// Same retry loop as AddSucceeded, but using Delegate.Remove; removing a handler that was
    /// never added leaves the list as it was.
    /// </summary>
    public void RemoveSucceeded(EventHandler e)
    {
        EventHandler eventHandler = succeededHandlers;
        EventHandler eventHandler2;
        do
        {
            eventHandler2 = eventHandler;
            EventHandler value = (EventHandler)System.Delegate.Remove(eventHandler2, e);
            eventHandler = System.Threading.Interlocked.CompareExchange(ref succeededHandlers, value, eventHandler2);
        }
        while ((object)eventHandler != eventHandler2);
    }

    private void OnPasswordKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return)
        {
            SignIn();
        }
    }

    private void OnRevealAreaMouseUp(object sender, MouseButtonEventArgs e)
    {
        passwordRevealed = !passwordRevealed;
        if (passwordRevealed)
        {
            // The password is copied into the plain box before the visibility swap so the text
            // survives the switch, and the caret is put at its end.
            PasswordTextBox.Text = PasswordInput.Password;
            PasswordInput.Visibility = Visibility.Collapsed;
            PasswordTextBox.Visibility = Visibility.Visible;
            EyeIcon.Visibility = Visibility.Visible;
            PasswordTextBox.Focus();
            PasswordTextBox.CaretIndex = PasswordTextBox.Text.Length;
        }
        else
        {
            // Copies back the other way, so edits made while revealed are kept in the masked box.
            PasswordInput.Password = PasswordTextBox.Text;
            PasswordTextBox.Visibility = Visibility.Collapsed;
            PasswordInput.Visibility = Visibility.Visible;
            EyeIcon.Visibility = Visibility.Collapsed;
            PasswordInput.Focus();
        }
    }

    private string GetPassword()
    {
        if (!passwordRevealed)
        {
            return PasswordInput.Password;
        }

        // A null Text is turned into an empty string, so callers get a non-null value.
        return PasswordTextBox.Text ?? string.Empty;
    }

    private void OnSubmitClick(object sender, RoutedEventArgs e)
    {
        SignIn();
    }

    private void OnForgotPasswordClick(object sender, MouseButtonEventArgs e)
    {
        ProcessLauncher.OpenPath(StringDecoder2.ResolveString(1901977246), StringDecoder2.ResolveString(1901878065), StringDecoder2.ResolveString(1901878096));
    }

    private void OnSupportLinkClick(object sender, MouseButtonEventArgs e)
    {
        ProcessLauncher.OpenPath(StringDecoder2.ResolveString(1901977270), StringDecoder2.ResolveString(1901877385), StringDecoder2.ResolveString(1901877404));
    }

    private async void OnRegisterClick(object sender, RoutedEventArgs e)
    {
        // Both buttons stay disabled until the request finishes, so no second request can start
        // from either path.
        ErrorText.Visibility = Visibility.Collapsed;
        RegisterButton.IsEnabled = false;
        SubmitButton.IsEnabled = false;
        StatusText.Text = StringDecoder2.ResolveString(1901877899);

        OperationResult result;
        try
        {
            result = await RemoteApi.GetAccountAsync(RememberMeCheck.IsChecked.GetValueOrDefault());
        }
        catch (Exception ex)
        {
            // The exception becomes a failure result, so the buttons are re-enabled and its
            // message is shown instead of leaving this async void handler.
            result = OperationResult.Failure(ex.Message);
        }

        RegisterButton.IsEnabled = true;
        SubmitButton.IsEnabled = true;
        StatusText.Text = StringDecoder2.ResolveString(1901877932);
        if (result != null && result.succeeded)
        {
            succeededHandlers?.Invoke(this, EventArgs.Empty);
        }
        else
        {
            ShowError((result == null) ? StringDecoder2.ResolveString(1901877983) : result.errorMessage);
        }
    }

    private async void SignIn()
    {
        ErrorText.Visibility = Visibility.Collapsed;
        // An active cooldown blocks the attempt before any input is read, and the message includes
        // the time left.
        if (QuotaWindow.TryGetRemainingTime(out var remaining))
        {
            ShowError(StringDecoder2.ResolveString(1901877764) + FormatDuration(remaining) + StringDecoder2.ResolveString(1901984198));
            return;
        }

        // The username is trimmed and must hold non-whitespace text, while the password only has
        // to be non-empty, so a password of spaces passes.
        string username = (UsernameBox.Text == null) ? string.Empty : UsernameBox.Text.Trim();
        string password = GetPassword();
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
        {
            ShowError(StringDecoder2.ResolveString(1901878155));
            return;
        }

        SetBusy(e: true);

        OperationResult result;
        try
        {
            result = await AsyncRequests.SubmitRequestAsync(username, password, RememberMeCheck.IsChecked.GetValueOrDefault());
        }
        catch (Exception ex)
        {
            result = OperationResult.Failure(ex.Message);
        }

        SetBusy(e: false);
        if (result != null && result.succeeded)
        {
            QuotaWindow.ResetCooldown();
            succeededHandlers?.Invoke(this, EventArgs.Empty);
            return;
        }

        // Every failure, including a thrown request, consumes quota. A positive cooldown replaces
        // the result's error with a wait message.
        TimeSpan cooldown = QuotaWindow.ConsumeQuota();
        if (cooldown > TimeSpan.Zero)
        {
            ShowError(StringDecoder2.ResolveString(1901878222) + FormatDuration(cooldown) + StringDecoder2.ResolveString(1901984198));
        }
        else
        {
            ShowError((result == null) ? StringDecoder2.ResolveString(1901876300) : result.errorMessage);
        }
    }

    /// <summary>
    /// Negative spans clamp to zero, and seconds round up so a partial second counts as a whole
    /// one. For example, 90.2 s becomes 91 s, split into 1 minute and 31 seconds. 120 s takes the
    /// minutes-only form, and 45 s takes the seconds-only form.
    /// </summary>
    private static string FormatDuration(TimeSpan n)
    {
        if (n < TimeSpan.Zero)
        {
            n = TimeSpan.Zero;
        }

        int totalSeconds = (int)Math.Ceiling(n.TotalSeconds);
        int minutes = totalSeconds / 60;
        int seconds = totalSeconds % 60;
        if (minutes > 0)
        {
            if (seconds <= 0)
            {
                return minutes + StringDecoder2.ResolveString(1901877415);
            }

            return minutes + StringDecoder2.ResolveString(1901877427) + seconds + StringDecoder2.ResolveString(1901959776);
        }

        return seconds + StringDecoder2.ResolveString(1901959776);
    }

    /// <summary>
    /// Only the submit button is touched here; the register button keeps its own state.
    /// </summary>
    private void SetBusy(bool e)
    {
        SubmitButton.IsEnabled = !e;
        SubmitButton.Content = (e ? StringDecoder2.ResolveString(1901877461) : StringDecoder2.ResolveString(1901877454));
    }

    private void ShowError(string e)
    {
        ErrorText.Text = e;
        ErrorText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Returns the view to its masked, idle state. The username box is left as it is.
    /// </summary>
    public void Reset()
    {
        PasswordInput.Password = string.Empty;
        PasswordTextBox.Text = string.Empty;
        passwordRevealed = false;
        PasswordTextBox.Visibility = Visibility.Collapsed;
        PasswordInput.Visibility = Visibility.Visible;
        EyeIcon.Visibility = Visibility.Collapsed;
        ErrorText.Visibility = Visibility.Collapsed;
        SubmitButton.IsEnabled = true;
        SubmitButton.Content = StringDecoder2.ResolveString(1901877454);
    }
}
