/*
 * Shows top-most message boxes from any thread behind two guards: an optional per-code throttle
 * and a flag that allows only one box at a time. ShowError takes its text, title, icon and
 * throttle settings from MessageCatalog, and falls back to FallbackMessage when the catalog text
 * is null. ShowMessage chooses a default title from the icon. Both end in ShowCore, which returns
 * false when a guard suppresses the box and true otherwise.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

public static class MessageDialog
{
    private static volatile bool popupActive=false;
    private static readonly object sync=new object();
    /// <summary>
    /// Maps each throttle code to the uptime, in milliseconds, at which that code last passed the
    /// throttle; guarded by sync.
    /// </summary>
    private static readonly Dictionary<string,long> lastByCode=new Dictionary<string,long>();
    public static bool ShowError(ErrorCode code)
    {
        MessageCatalog.MessageDescriptor info=MessageCatalog.GetMessage(code);
        // The descriptor's helpTopic becomes the throttle code, and retries becomes the throttle
        // length in seconds.
        return ShowCore(info.Message??FallbackMessage(code),info.Title,info.icon,info.helpTopic,info.retries);
    }
    public static bool ShowMessage(string message,MessageBoxIcon icon,string countdownCode,int countdownSeconds,string title)
    {
        if(String.IsNullOrEmpty(title))
        {
            switch(icon)
            {
            case MessageBoxIcon.Asterisk:title=TextResources2.GetText(StringDecoder2.ResolveString(1901934808));break;
            case MessageBoxIcon.Hand:title=TextResources2.GetText(StringDecoder2.ResolveString(1901934726));break;
            default:title=TextResources2.GetText(StringDecoder2.ResolveString(1901935415));break;
            }
        }
        return ShowCore(message,title,icon,countdownCode,countdownSeconds);
    }
    private static bool ShowCore(string message,string title,MessageBoxIcon icon,string countdownCode,int countdownSeconds)
    {
        var payload=new MessageBoxRequest(){text=message,caption=title,icon=icon};
        if(!String.IsNullOrEmpty(countdownCode))
        {
            lock(sync)
            {
                // The time is recorded as soon as the throttle passes, even if the popup flag
                // below then suppresses the box. Example: with 30 seconds, a previous entry at
                // 10000 ms and now at 25000 ms, 15000 < 30000, so the call returns false. The
                // 1000L keeps the product in long arithmetic.
                long now=NtpClock.GetUptimeMilliseconds();
                long prev;
                if(lastByCode.TryGetValue(countdownCode,out prev))
                {
                    if(now-prev<countdownSeconds*1000L)
                    {
                        return false;
                    }
                }
                lastByCode[countdownCode]=now;
            }
        }
        // A call made while a box is open returns false instead of waiting; the check and the set
        // share the lock, so only one caller can set the flag.
        lock(sync)
        {
            if(popupActive)
            {
                return false;
            }
            popupActive=true;
        }
        try
        {
            RunOnUiThread(payload.Show);
        }
        finally
        {
            // Clearing the flag in finally keeps a failed display from blocking later boxes;
            // ShowCore still returns true, because RunOnUiThread swallows exceptions.
            popupActive=false;
        }
        return true;
    }
    /// <summary>
    /// Builds built-in text for known codes from TextResources.Encoding2 and formats any other code
    /// into a template; any exception yields an empty string.
    /// </summary>
    private static string FallbackMessage(ErrorCode code)
    {
        try
        {
            switch(code)
            {
            case ErrorCode.Device_LimitExceeded:
                return TextResources.Encoding2.GetString(StringDecoder2.ResolveString(1901961558));
            case ErrorCode.Auth_LoginFail_Generic:
                return TextResources.Encoding2.GetString(StringDecoder2.ResolveString(1901975884))+StringDecoder2.ResolveString(1901984026)+TextResources.Encoding2.GetString(StringDecoder2.ResolveString(1901975844));
            case ErrorCode.Auth_LoginFail_Error:
                return TextResources.Encoding2.GetString(StringDecoder2.ResolveString(1901975884))+StringDecoder2.ResolveString(1901984026)+TextResources.Encoding2.GetString(StringDecoder2.ResolveString(1901927688));
            case ErrorCode.Connect_ChangeProtocolError:
                return TextResources.Encoding2.GetString(StringDecoder2.ResolveString(1901927702));
            case ErrorCode.Connect_NoSelectedServer:
                return TextResources.Encoding2.GetString(StringDecoder2.ResolveString(1901964707));
            case ErrorCode.Connect_NoServerOnlyGame:
                return TextResources.Encoding2.GetString(StringDecoder2.ResolveString(1901964748));
            case ErrorCode.Connect_NoFullTunnel:
                return TextResources.Encoding2.GetString(StringDecoder2.ResolveString(1901964781));
            case ErrorCode.Connect_CommonFailed:
                return TextResources.Encoding2.GetString(StringDecoder2.ResolveString(1901975087));
            case ErrorCode.Misc_Success:
                return TextResources.Encoding2.GetString(StringDecoder2.ResolveString(1901975157));
            default:
                return string.Format(StringDecoder2.ResolveString(1901927754),code);
            }
        }
        catch
        {
            return String.Empty;
        }
    }
    /// <summary>
    /// Runs the action on MainForm's thread through Invoke when a live form with a created handle
    /// exists, and otherwise on the calling thread. Invoke waits for the box to close, which keeps
    /// popupActive set for the whole display. Exceptions are dropped.
    /// </summary>
    private static void RunOnUiThread(Action action)
    {
        if(action==null)
        {
            return;
        }
        try
        {
            MainForm form=MainForm.GetCurrent();
            if(form!=null&&!form.IsDisposed&&form.IsHandleCreated)
            {
                if(form.InvokeRequired)
                {
                    form.Invoke(action);
                }
                else
                {
                    action();
                }
            }
            else
            {
                action();
            }
        }
        catch(Exception)
        {
        }
    }
    /// <summary>
    /// Removes one code's throttle entry, so the next message with that code is shown whatever the
    /// last time was; null or empty codes are ignored.
    /// </summary>
    public static void ClearThrottle(string code)
    {
        if(String.IsNullOrEmpty(code))
        {
            return;
        }
        lock(sync)
        {
            lastByCode.Remove(code);
        }
    }
    public static void ClearAllThrottles()
    {
        lock(sync)
        {
            lastByCode.Clear();
        }
    }
    private sealed class MessageBoxRequest
    {
        public string text;
        public string caption;
        public MessageBoxIcon icon;
        public MessageBoxRequest()
        {
        }
        internal void Show()
        {
            // Exceptions from the box are swallowed, so a display failure never reaches the
            // caller.
            try
            {
                UptimeReporter.MessageBoxHelper.ShowTopMostMessageBox(text,caption,MessageBoxButtons.OK,icon);
            }
            catch(Exception)
            {
            }
        }
    }
}
