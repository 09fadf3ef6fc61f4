using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using GalbeTix;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The GalbeTix window (needs a display: run under xvfb-run) against the reader stand-in.
    /// </summary>
    public class FormTests : ReaderTest
    {
        private static T Field<T>(frmTest form, string name)
        {
            // A name the window lacks makes GetField return null and the call throw.
            return (T)typeof(frmTest).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private static void Click(frmTest form, string button)
        {
            // OnClick runs the Click handlers synchronously on this thread.
            typeof(Button).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Field<Button>(form, button), new object[] { EventArgs.Empty });
        }

        private frmTest Open()
        {
            frmTest form = new frmTest();
            // Same selection and port as the connect test, without touching the address box.
            Field<ComboBox>(form, "cboCommunication").SelectedIndex = 1;
            Field<NumericUpDown>(form, "txtTCPIPPort").Value = Port;
            Click(form, "btnOpenPort");
            return form;
        }

        [Fact]
        public void Window_ConnectsThroughItsOpenButton_AndChecksTheReader()
        {
            frmTest form = new frmTest();
            Field<ComboBox>(form, "cboCommunication").SelectedIndex = 1;
            Field<NumericUpDown>(form, "txtTCPIPPort").Value = Port;
            Field<MaskedTextBox>(form, "txtTCPIP").Text = "no address";
            Click(form, "btnOpenPort");
            Assert.NotEqual("", Field<ToolStripStatusLabel>(form, "toolStripLastError").Text);
            Field<MaskedTextBox>(form, "txtTCPIP").Text = "127.0.0.1";
            Click(form, "btnOpenPort");
            Click(form, "btnCheck");
            ListBox list = Field<ListBox>(form, "listBox1");
            Assert.StartsWith("Checked:True", (string)list.Items[0]);
            Assert.Contains("is Connected", (string)list.Items[1]);
            Assert.Equal("Connected", Field<ToolStripStatusLabel>(form, "toolStripReaderState").Text);
            Click(form, "btnClosePort");
            // The dispose line now tops the list, so the window adds new lines at index 0.
            Assert.StartsWith("Disposed Reader", (string)list.Items[0]);
        }

        [Fact]
        public void LogoFolder_ThatIsNotThere_IsShownRed()
        {
            frmTest form = new frmTest();
            Click(form, "button9");
            // The test expects textBox42's folder to be missing, so button9 marks it red.
            Assert.Equal(System.Drawing.Color.Red, Field<TextBox>(form, "textBox42").BackColor);
        }

        [Fact]
        public void LoopCheck_WithATimeoutThatIsNoNumber_StopsAndShowsTheError()
        {
            frmTest form = Open();
            // the loop runs on a pool thread and calls the window through Invoke: this thread pumps its messages
            Assert.NotEqual(IntPtr.Zero, form.Handle);
            // A timeout that isn't a number must stop the loop with an error.
            Field<TextBox>(form, "txtTimeOut").Text = "abc";
            Click(form, "btnLoopCheck");
            ToolStripStatusLabel error = Field<ToolStripStatusLabel>(form, "toolStripLastError");
            // Waits up to 500 rounds of 10 ms, about five seconds, for an error to show and
            // IsRunning to fall.
            for (int i = 0; i < 500 && (error.Text == "" || Field<bool>(form, "IsRunning")); i++)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.NotEqual("", error.Text);
            Assert.False(Field<bool>(form, "IsRunning"));
        }
    }
}
