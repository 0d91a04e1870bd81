using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[Collection("UI")]
public class StartTests
{
    [Fact]
    public void StartOpensMainFormFirstAndASecondStartHandsOverToIt()
    {
        Exception failure = null;
        Thread thread = new Thread(() =>
        {
            try
            {
                typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
            }
            catch (Exception ex)
            {
                failure = ex;
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        MainForm form = null;
        for (int i = 0; i < 200 && (form == null || !form.IsHandleCreated || !form.Visible || Application.OpenForms.Count == 0); i++)
        {
            Thread.Sleep(50);
            form = MainForm.GetCurrent();
        }
        Assert.NotNull(form);
        // A second start reaches the running copy through its messenger and ends at once.
        Thread second = new Thread(() => typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "wpf" } }));
        second.SetApartmentState(ApartmentState.STA);
        second.Start();
        Assert.True(second.Join(10000));
        Assert.Same(form, MainForm.GetCurrent());
        Form first = null;
        form.Invoke(new Action(() =>
        {
            first = Application.OpenForms[0];
            form.Close();
        }));
        Assert.True(thread.Join(10000));
        Assert.Null(failure);
        Assert.Same(form, first);
        Assert.Null(MainForm.GetCurrent());
    }
}
