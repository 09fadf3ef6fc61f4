using System;
using System.Reflection;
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
            return (T)typeof(frmTest).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private static void Click(frmTest form, string button)
        {
            typeof(Button).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Field<Button>(form, button), new object[] { EventArgs.Empty });
        }

        [Fact]
        public void Window_ConnectsThroughItsOpenButton_AndChecksTheReader()
        {
            frmTest form = new frmTest();
            Field<ComboBox>(form, "cboCommunication").SelectedIndex = 1;
            Field<NumericUpDown>(form, "txtTCPIPPort").Value = Port;
            Click(form, "btnOpenPort");
            Click(form, "btnCheck");
            ListBox list = Field<ListBox>(form, "listBox1");
            Assert.StartsWith("Checked:True", (string)list.Items[0]);
            Assert.Contains("is Connected", (string)list.Items[1]);
            Assert.Equal("Connected", Field<ToolStripStatusLabel>(form, "toolStripReaderState").Text);
            Click(form, "btnClosePort");
            Assert.StartsWith("Disposed Reader", (string)list.Items[0]);
        }
    }
}
