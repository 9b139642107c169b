using System;
using System.Windows.Forms;

/// <summary>
/// Entry point: opens the main form.
/// </summary>
static class Program
{
    [STAThread]
    static void Main()
    {
        Application.Run(new BatchImageConverterForm());
    }
}
