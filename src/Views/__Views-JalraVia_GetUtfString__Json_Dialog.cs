/*
 * Two WPF overlay controls that both start collapsed. WebPanel appears only when CredentialCheck
 * reports credentials, and it starts a WebView2 browser the first time its content is opened. It
 * then navigates to a URL built from resolved strings plus the current account's escaped username.
 * MessageDialog shows either a one-button message or a two-button confirm prompt; the confirm
 * callbacks are held in fields and run at most once.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Views
{
	public sealed partial class WebPanel : UserControl
	{
		/// <summary>
		/// Set on the first expansion so the browser is initialised and navigated once, however
		/// often the content is toggled afterwards.
		/// </summary>
		private bool webViewStarted;

		public WebPanel()
		{
			InitializeComponent();
			base.Visibility = Visibility.Collapsed;
		}

		public void RefreshVisibility()
		{
			bool flag = CredentialCheck.HasCredentials();
			base.Visibility = (flag ? Visibility.Visible : Visibility.Collapsed);
			// Collapsing the content as well means the panel reappears closed when credentials
			// come back.
			if (!flag)
			{
				ContentBorder.Visibility = Visibility.Collapsed;
			}
		}

		private void CloseText_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			ContentBorder.Visibility = Visibility.Collapsed;
		}

		private void ToggleBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			bool flag = ContentBorder.Visibility != Visibility.Visible;
			ContentBorder.Visibility = (flag ? Visibility.Visible : Visibility.Collapsed);
			if (flag && !webViewStarted)
			{
				webViewStarted = true;
				// Not awaited, so the click returns at once; failures are caught inside
				// LoadWebViewAsync.
				LoadWebViewAsync();
			}
		}

		/// <summary>
		/// CoreWebView2 is only usable after EnsureCoreWebView2Async completes, so attaching the
		/// handler and navigating must come last. Any failure shows a resolved message in
		/// ErrorText, and webViewStarted stays true, so later toggles do not retry.
		/// </summary>
		private async Task LoadWebViewAsync()
		{
			try
			{
				CoreWebView2Environment environment = await EnvironmentFactory.GetEnvironmentAsync();
				await WebView.EnsureCoreWebView2Async(environment);
				WebView.CoreWebView2.NavigationCompleted += WebView_NavigationCompleted;
				WebView.CoreWebView2.Navigate(BuildUrl());
			}
			catch
			{
				if (ErrorText != null)
				{
					ErrorText.Text = StringDecoder2.ResolveString(1901877304);
				}
			}
		}

		/// <summary>
		/// A throwing lookup, a null account or a null username all give an empty username, and the
		/// URL is still built. EscapeDataString turns "a b" into "a%20b".
		/// </summary>
		private static string BuildUrl()
		{
			string text = string.Empty;
			try
			{
				VpnAccount account = AccountService.GetCurrentAccount();
				if (account != null)
				{
					text = account.username ?? string.Empty;
				}
			}
			catch
			{
			}
			return StringDecoder2.ResolveString(1901877706) + Uri.EscapeDataString(text) + StringDecoder2.ResolveString(1901877754) + (HostInfo.IsAlternate() ? StringDecoder2.ResolveString(1901877693) : StringDecoder2.ResolveString(1901877665));
		}

		/// <summary>
		/// The overlay is hidden whether or not the navigation succeeded.
		/// </summary>
		private void WebView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
		{
			if (OverlayGrid != null)
			{
				OverlayGrid.Visibility = Visibility.Collapsed;
			}
		}
	}
	public sealed partial class MessageDialog : UserControl
	{
		/// <summary>
		/// Only set while a confirm prompt is open; Show and both button handlers clear it.
		/// </summary>
		private Action confirmAction;

		private Action cancelAction;

		public MessageDialog()
		{
			InitializeComponent();
			base.Visibility = Visibility.Collapsed;
		}

		public void ShowError(string title, string message, string detail)
		{
			Show(title, message, detail, StringDecoder2.ResolveString(1901871422));
		}

		public void ShowMessage(string title, string message, string detail)
		{
			Show((!string.IsNullOrEmpty(title)) ? title : StringDecoder2.ResolveString(1901952987), message, detail, StringDecoder2.ResolveString(1901878477));
		}

		private void Show(string title, string message, string detail, string titleBrushKey)
		{
			// A message that replaces a pending confirm drops its callbacks, so dismissing the
			// message runs nothing.
			confirmAction = null;
			cancelAction = null;
			TitleText.Text = (string.IsNullOrEmpty(title) ? StringDecoder2.ResolveString(1901855921) : title);
			TitleText.SetResourceReference(TextBlock.ForegroundProperty, titleBrushKey);
			MessageText.Text = message;
			DetailText.Text = detail;
			ConfirmButton.Content = StringDecoder2.ResolveString(1901855945);
			CancelButton.Visibility = Visibility.Collapsed;
			// The lone button spans all three columns; ShowConfirm moves it to column 2 with span
			// 1 to make room for Cancel.
			Grid.SetColumn(ConfirmButton, 0);
			Grid.SetColumnSpan(ConfirmButton, 3);
			base.Visibility = Visibility.Visible;
		}

		public void ShowConfirm(string title, string message, string detail, string confirmText, string cancelText, Action onConfirm, Action onCancel)
		{
			confirmAction = onConfirm;
			cancelAction = onCancel;
			TitleText.Text = (string.IsNullOrEmpty(title) ? StringDecoder2.ResolveString(1901961827) : title);
			TitleText.SetResourceReference(TextBlock.ForegroundProperty, StringDecoder2.ResolveString(1901871422));
			MessageText.Text = message;
			DetailText.Text = detail;
			ConfirmButton.Content = ((!string.IsNullOrEmpty(confirmText)) ? confirmText : StringDecoder2.ResolveString(1901855964));
			CancelButton.Content = ((!string.IsNullOrEmpty(cancelText)) ? cancelText : StringDecoder2.ResolveString(1901855969));
			CancelButton.Visibility = Visibility.Visible;
			Grid.SetColumn(ConfirmButton, 2);
			Grid.SetColumnSpan(ConfirmButton, 1);
			base.Visibility = Visibility.Visible;
		}

		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			base.Visibility = Visibility.Collapsed;
			// The callback is copied and the fields are cleared before it is invoked. A callback
			// that opens a new confirm therefore keeps its own callbacks.
			Action action = cancelAction;
			confirmAction = null;
			cancelAction = null;
			action?.Invoke();
		}

		private void ConfirmButton_Click(object sender, RoutedEventArgs e)
		{
			base.Visibility = Visibility.Collapsed;
			Action action = confirmAction;
			confirmAction = null;
			cancelAction = null;
			action?.Invoke();
		}
	}
}
