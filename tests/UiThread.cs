using System;
using System.Reflection;
using System.Threading;

/// <summary>Runs a test body on an STA thread, as WinForms needs, and hands back its failure.</summary>
internal static class UiThread
{
    public static void Run(Action body)
    {
        Exception failure = null;
        Thread thread = new Thread(() =>
        {
            try
            {
                body();
            }
            catch (Exception ex)
            {
                failure = ex;
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (failure != null)
        {
            throw new Exception("UI thread failed", failure);
        }
    }

    public static T Field<T>(object owner, string name)
    {
        return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
    }
}
