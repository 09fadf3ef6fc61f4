/*
 * Three button handlers each send one setting or restore command to the acs500 device object,
 * reading the value and a shared timeout from text boxes. Each handler clears the status strip's
 * last-error text and does nothing when acs500 is null. It colours the value's text box cyan on
 * success or red on failure. Conversion or device exceptions are shown in an error message box,
 * and the box colour stays as it was.
 */
using System;
using System.Windows.Forms;
using AppManager.AddIns;
using System.Drawing;

namespace GalbeTix
{
    public partial class frmTest : Form
    {
        private void button27_Click(object sender, EventArgs e)
        {
            try
            {
                this.toolStripLastError.Text = "";

                if (acs500 == null)
                    return;

                // Convert.ToByte only accepts 0–255, so text such as "300" throws
                // OverflowException and ends up in the catch below.
                if (acs500.SetDeviceId(Convert.ToByte(this.textBox58.Text), Convert.ToInt16(this.txtTimeOut.Text)))
                {
                    this.textBox58.BackColor = Color.Cyan;
                }
                else
                {
                    this.textBox58.BackColor = Color.Red;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ERROR", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }


        }

        private void button28_Click(object sender, EventArgs e)
        {
            try
            {
                this.toolStripLastError.Text = "";

                if (acs500 == null)
                    return;

                // The value must fit an unsigned 16-bit number (0–65535), so a negative entry such
                // as "-1" throws OverflowException.
                if (acs500.SetTimeControl(Convert.ToUInt16(this.textBox59.Text), Convert.ToInt16(this.txtTimeOut.Text)))
                {
                    this.textBox59.BackColor = Color.Cyan;
                }
                else
                {
                    this.textBox59.BackColor = Color.Red;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ERROR", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        private void button29_Click(object sender, EventArgs e)
        {
            try
            {
                this.toolStripLastError.Text = "";

                if (acs500 == null)
                    return;

                // The log text is passed without conversion, so only the timeout conversion can
                // throw here.
                if (acs500.RestoreLog(this.textBox60.Text, Convert.ToInt16(this.txtTimeOut.Text)))
                {
                    this.textBox60.BackColor = Color.Cyan;
                }
                else
                {
                    this.textBox60.BackColor = Color.Red;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ERROR", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }
        //END CLASS
    }
}
