using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[Collection("UI")]
public class StartTests
{
    [Fact]
    public void StartOpensMainFormFirst()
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
