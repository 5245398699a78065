using System;
using System.IO;
using System.Windows.Forms;

namespace JPGs_to_AVI_2
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length < 5)
            {
                MessageBox.Show("JPGs_to_AVI_2.exe <source folder> <output .avi> <frames per image> <use every Nth image> <framerate> [automated]");
                return;
            }

            var form = new ConversionForm(new DirectoryInfo(args[0]), new FileInfo(args[1]), int.Parse(args[2]), int.Parse(args[3]),
                uint.Parse(args[4]), args.Length > 5 && bool.Parse(args[5]));
            // Under Mono, Show raises Shown itself and the conversion runs inside it; this handler
            // comes after the form's own and ends the message loop that follows.
            form.Shown += (sender, e) => Application.ExitThread();
            form.Show();
            Application.Run();
        }
    }
}
