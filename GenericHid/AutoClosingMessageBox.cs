/*
 * Shows text in a small modal form built at run time that closes itself three seconds after it
 * appears, or earlier through OK or Enter. The timer starts on Shown rather than before
 * ShowDialog, so the wait counts from when the form is visible, and the using blocks dispose both
 * form and timer once ShowDialog returns.
 */
namespace GenericHid
{
   using System.Drawing;
   using System.Windows.Forms;

   // A message box that closes by itself after a few seconds, or at OK.
   public static class AutoClosingMessageBox
   {
      private const int Timeout = 3000;

      public static void Show(string text, string caption = "")
      {
         using (Form form = new Form { Text = caption, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen, ClientSize = new Size(320, 100) })
         using (Timer timer = new Timer { Interval = Timeout })
         {
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(235, 65) };
            form.Controls.Add(new Label { Text = text, Location = new Point(12, 12), Size = new Size(296, 45) });
            form.Controls.Add(ok);
            form.AcceptButton = ok;
            timer.Tick += (s, e) => form.Close();
            form.Shown += (s, e) => timer.Start();
            form.ShowDialog();
         }
      }
   }
}
