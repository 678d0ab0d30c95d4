using System;
using System.Windows.Forms;
namespace NordeTiaLicenseTools
{
internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        HwidForm form = new HwidForm();
        // Under Mono the DoEvents that runs after Close() takes the quit message, so the loop is ended here.
        form.FormClosed += delegate { Application.ExitThread(); };
        Application.Run(form);
    }
}
}
