using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Analysis;
using App.Strings;
namespace Example
{
    /// <summary>
    /// Makes an aligned copy of a document, prints its path and outcome (or the refusal), and shows
    /// the document's model in its own frame and in the new one.
    /// Arguments: document view up [offset], each direction as x,y,z and the offset in millimetres.
    /// </summary>
    static class Program
    {
        static double[] Numbers(string text) => text.Split(',').Select(number => double.Parse(number, CultureInfo.InvariantCulture)).ToArray();
        static IntVector3 Direction(string text)
        {
            double[] numbers = Numbers(text);
            return new((int)numbers[0], (int)numbers[1], (int)numbers[2]);
        }
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine(StringTable.CachedString155());
                return 2;
            }
            IntVector3 view = Direction(args[1]), up = Direction(args[2]);
            try
            {
                Console.WriteLine(DocumentStamper.CreateStampedCopy(args[0], view, up, args.Length > 3 ? Numbers(args[3]) : null));
                Console.WriteLine(DocumentStamper.LastOutcome);
            }
            catch (Exception error)
            {
                Console.WriteLine(error.Message);
            }
            ProjectionPanel panel = new ProjectionPanel { Dock = DockStyle.Fill, ViewDirection = view, UpDirection = up };
            panel.SetRenderer(ThumbnailModel.LoadFromFile(args[0]));
            Form form = new Form { Text = args[0], ClientSize = new Size(640, 360) };
            form.Controls.Add(panel);
            Application.Run(form);
            return 0;
        }
    }
}
