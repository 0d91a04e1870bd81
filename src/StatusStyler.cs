/*
 * Styles a TextBlock to show an account's license state. It sets the text from LicenseValidator,
 * binds the foreground to one of two brush resource keys, and adds or removes a soft glow.
 * ClearStatus puts the block into the unlicensed look with fixed text. Both methods route the glow
 * through SetGlow, which acts only when the requested state differs from the current one.
 */
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

internal static class StatusStyler
{
    public static void ApplyStatus(TextBlock textBlock, VpnAccount account)
    {
        if (textBlock == null) return;
        bool licensed = LicenseValidator.IsLicensed(account);
        textBlock.Text = LicenseValidator.GetLicenseStatus(account);
        // SetResourceReference makes the colour follow the resource, so a theme change updates it
        // without calling this again.
        textBlock.SetResourceReference(TextBlock.ForegroundProperty,
            licensed ? StringDecoder2.ResolveString(1901878477) : StringDecoder2.ResolveString(1901878455));
        SetGlow(textBlock, licensed);
    }

    public static void ClearStatus(TextBlock textBlock)
    {
        if (textBlock == null) return;
        textBlock.Text = StringDecoder2.ResolveString(1901878489);
        textBlock.SetResourceReference(TextBlock.ForegroundProperty, StringDecoder2.ResolveString(1901878455));
        SetGlow(textBlock, false);
    }

    private static void SetGlow(TextBlock textBlock, bool enabled)
    {
        // Any DropShadowEffect counts as the glow. When the state already matches, the existing
        // effect is kept rather than rebuilt.
        bool hasGlow = textBlock.Effect is DropShadowEffect;
        if (enabled == hasGlow) return;

        if (!enabled)
        {
            DropShadowEffect shadow = textBlock.Effect as DropShadowEffect;
            if (shadow != null)
                shadow.BeginAnimation(DropShadowEffect.OpacityProperty, null);
            textBlock.Effect = null;
            return;
        }

        Color color;
        try
        {
            // The glow takes its colour from the same resource as the licensed foreground. A
            // missing key or a non-solid brush throws, and the fixed fallback colour is used
            // instead.
            color = ((SolidColorBrush)textBlock.FindResource(StringDecoder2.ResolveString(1901878477))).Color;
        }
        catch
        {
            color = Color.FromRgb(255, 178, 62);
        }
        // A depth of 0 centres the shadow under the text, so it reads as a glow rather than an
        // offset shadow.
        textBlock.Effect = new DropShadowEffect
        {
            Color = color,
            ShadowDepth = 0,
            BlurRadius = 8,
            Opacity = 0.4
        };
    }
}
