/*
 * Event handlers on the test form that drive the reader object acs500: adding, removing and
 * counting entries in the lost, visitor and cancel lists, card and permission types, sector info
 * and keys, logo upload from a folder, block data and value reads and writes, log retrieval, role
 * state, and a scan over a range of reader ids. Almost every handler parses its inputs from text
 * boxes with Convert, passes the Int16 timeout from txtTimeOut, and colours the input or output
 * box cyan when the device call returns true and red when it returns false. Exceptions from
 * parsing or from the device call are caught and shown in a message box. The sector, block and key
 * type used by the data handlers are not read from their boxes at click time; they come from the
 * sectorNo, blockNo and loginType fields, which the change handlers further down keep updated. The
 * loop buttons store an on/off flag in their Tag and start DoTask on the thread pool only when
 * IsRunning is false.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using System.Data;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Timers;
using System.IO;
using AppManager.AddIns;
namespace GalbeTix
{
    public partial class frmTest : Form
    {
        /// <summary>
        /// Toggles the white-list add loop. A non-null Tag means the loop is switched on. A second
        /// click clears the Tag, restores the default colour and returns at once. Switching on
        /// always sets the Tag and turns the button red. DoTask is queued on the thread pool only
        /// when IsRunning is false, so an existing worker is never joined by a second one.
        /// </summary>
        private void btnWhiteListAddLoop_Click(object sender, EventArgs e)
        {
            // The Tag serves as the flag, so any non-null value counts as "on". The code only ever
            // stores true or null here.
            if (btnWhiteListAddLoop.Tag != null)
            {
                btnWhiteListAddLoop.BackColor = SystemColors.Control;
                btnWhiteListAddLoop.Tag = null;
                return;
            }
            // Both branches set the same flag and colour. They differ only in whether a new
            // thread-pool work item is queued.
            if (!IsRunning)
            {
                btnWhiteListAddLoop.Tag = true;
                btnWhiteListAddLoop.BackColor = Color.Red;
                ThreadPool.QueueUserWorkItem(DoTask);
            }
            else
            {
                btnWhiteListAddLoop.Tag = true;
                btnWhiteListAddLoop.BackColor = Color.Red;
            }
        }
        /// <summary>
        /// Adds the text of textBox23 to the lost list. The timeout comes from Convert.ToInt16, so
        /// txtTimeOut must hold an integer from -32768 to 32767. For example, "40000" throws
        /// OverflowException and "abc" throws FormatException, and the catch below shows either
        /// one.
        /// </summary>
        private void btnLostListAdd_Click(object sender, EventArgs e)
        {
            try
            {
                // The status strip is cleared before the call, so an error text left from an
                // earlier operation does not stay next to a new result.
                toolStripLastError.Text = "";
                // With no device object the handler returns without touching any colours, so the
                // box keeps whatever state it had before.
                if (acs500 == null)
                    return;
                if (acs500.AddLostList(textBox23.Text, Convert.ToInt16(txtTimeOut.Text)))
                    textBox23.BackColor = Color.Cyan;
                else
                    textBox23.BackColor = Color.Red;
            }
            catch (Exception ex)
            {

                MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Removes the text of textBox24 from the lost list. It follows the same rules as the add
        /// handler: cyan on a true return, red on false, and a message box for parse or device
        /// exceptions.
        /// </summary>
        private void btnLostListRemove_Click(object sender, EventArgs e)
        {
            try
            {
                toolStripLastError.Text = "";
                if (acs500 == null)
                    return;
                if (acs500.RemoveLostList(textBox24.Text, Convert.ToInt16(txtTimeOut.Text)))
                    textBox24.BackColor = Color.Cyan;
                else
                    textBox24.BackColor = Color.Red;
            }
            catch (Exception ex)
            {

                MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Gets the number of lost-list entries. res is passed by ref and starts at 0. It is shown
        /// only when the call returns true; otherwise the box shows "ERROR" in red.
        /// </summary>
        private void btnLostListCount_Click(object sender, EventArgs e)
        {
            try
            {
                toolStripLastError.Text = "";
                if (acs500 == null)
                    return;
                int res = 0;
                if (acs500.GetLostListCount(ref res, Convert.ToInt16(txtTimeOut.Text)))
                {
                    textBox22.BackColor = Color.Cyan;
                    textBox22.Text = res.ToString();
                }
                else
                {
                    textBox22.Text = "ERROR";
                    textBox22.BackColor = Color.Red;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Same toggle as the white-list loop button, using this button's own Tag as its on/off
        /// flag. A running DoTask is not restarted when IsRunning is already true.
        /// </summary>
        private void btnLostListAddLoop_Click(object sender, EventArgs e)
        {
            if (btnLostListAddLoop.Tag != null)
            {
                btnLostListAddLoop.BackColor = SystemColors.Control;
                btnLostListAddLoop.Tag = null;
                return;
            }
            if (!IsRunning)
            {
                btnLostListAddLoop.Tag = true;
                btnLostListAddLoop.BackColor = Color.Red;
                ThreadPool.QueueUserWorkItem(DoTask);
            }
            else
            {
                btnLostListAddLoop.Tag = true;
                btnLostListAddLoop.BackColor = Color.Red;
            }

        }

        /// <summary>
        /// Adds textBox26 to the visitor list together with a byte value from textBox56.
        /// Convert.ToByte accepts only 0 to 255, so "256" throws OverflowException before the
        /// device is called. The chained assignment gives both boxes the same result colour.
        /// </summary>
        private void btnVisitorListAdd_Click(object sender, EventArgs e)
        {
            try
            {
                toolStripLastError.Text = "";
                if (acs500 == null)
                    return;
                if (acs500.AddVisitorList(textBox26.Text, Convert.ToByte(textBox56.Text), Convert.ToInt16(txtTimeOut.Text)))

                    textBox56.BackColor = textBox26.BackColor = Color.Cyan;

                else
                    textBox56.BackColor = textBox26.BackColor = Color.Red;
            }
            catch (Exception ex)
            {

                MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Removes the text of textBox27 from the visitor list. The result colour goes on that box
        /// only.
        /// </summary>
        private void btnVisitorListRemove_Click(object sender, EventArgs e)
        {
            try
            {
                toolStripLastError.Text = "";
                if (acs500 == null)
                    return;
                if (acs500.RemoveVisitorList(textBox27.Text, Convert.ToInt16(txtTimeOut.Text)))
                    textBox27.BackColor = Color.Cyan;
                else
                    textBox27.BackColor = Color.Red;
            }
            catch (Exception ex)
            {

                MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Reads the visitor-list count into res by ref. It shows the number in cyan on success, or
        /// "ERROR" in red on failure.
        /// </summary>
        private void btnVisitorListCount_Click(object sender, EventArgs e)
        {
            try
            {
                toolStripLastError.Text = "";
                if (acs500 == null)
                    return;
                int res = 0;
                if (acs500.GetVisitorListCount(ref res, Convert.ToInt16(txtTimeOut.Text)))
                {
                    textBox25.BackColor = Color.Cyan;
                    textBox25.Text = res.ToString();
                }
                else
                {
                    textBox25.Text = "ERROR";
                    textBox25.BackColor = Color.Red;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Visitor-list loop toggle. It follows the same Tag and IsRunning rules as the other loop
        /// buttons.
        /// </summary>
        private void btnVisitorListAddLoop_Click(object sender, EventArgs e)
        {
            if (btnVisitorListAddLoop.Tag != null)
            {
                btnVisitorListAddLoop.BackColor = SystemColors.Control;
                btnVisitorListAddLoop.Tag = null;
                return;
            }
            if (!IsRunning)
            {
                btnVisitorListAddLoop.Tag = true;
                btnVisitorListAddLoop.BackColor = Color.Red;
                ThreadPool.QueueUserWorkItem(DoTask);
            }
            else
            {
                btnVisitorListAddLoop.Tag = true;
                btnVisitorListAddLoop.BackColor = Color.Red;
            }

        }

        /// <summary>
        /// Empty handler. It has no effect when the group box is entered.
        /// </summary>
        private void groupBox2_Enter(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Clears the visitor list and records the outcome as a timestamped line at the top of
        /// listBox1. Insert(0, ...) keeps the newest result first. On failure the line includes
        /// acs500.LastError.Message. Unlike the other handlers, this one leaves toolStripLastError
        /// unchanged.
        /// </summary>
        private void button8_Click(object sender, EventArgs e)
        {
            try
            {
                if (acs500 == null)
                    return;
                if (acs500.ClearVisitorList(Convert.ToInt16(txtTimeOut.Text)))
                {
                    listBox1.Items.Insert(0, "Clear visitor List:True " + DateTime.Now.ToString());
                }
                else
                    listBox1.Items.Insert(0, "Clear visitor List:false Error:" + acs500.LastError.Message + " " + DateTime.Now.ToString());
            }
            catch (Exception ex)
            {

                MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }


        }

        /// <summary>
        /// Adds a card type. The first argument is an Int16 from textBox29 and the second a byte
        /// from textBox28. Swapping the boxes changes which value is range-checked as 0 to 255.
        /// Both boxes receive the result colour.
        /// </summary>
        private void btnSetCardType_Click(object sender, EventArgs e)
        {
            try
            {
                toolStripLastError.Text = "";
                if (acs500 == null)
                    return;
                if (acs500.AddCardType(Convert.ToInt16(textBox29.Text), Convert.ToByte(textBox28.Text), Convert.ToInt16(txtTimeOut.Text)))
                    textBox28.BackColor = textBox29.BackColor = Color.Cyan;

                else
                    textBox28.BackColor = textBox29.BackColor = Color.Red;
            }
            catch (Exception ex)
            {

                MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Adds a permission type, with an Int16 from textBox31 and a byte from textBox30. The
        /// argument order and range rules match the card-type handler.
        /// </summary>
        private void btnSetPermissionType_Click(object sender, EventArgs e)
        {
            try
            {
                toolStripLastError.Text = "";
                if (acs500 == null)
                    return;
                if (acs500.AddPermissionType(Convert.ToInt16(textBox31.Text), Convert.ToByte(textBox30.Text), Convert.ToInt16(txtTimeOut.Text)))
                    textBox31.BackColor = textBox30.BackColor = Color.Cyan;

                else
                    textBox31.BackColor = textBox30.BackColor = Color.Red;
            }
            catch (Exception ex)
            {

                MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Removes the card type whose Int16 value is typed in textBox32.
        /// </summary>
        private void btnRemoveCardType_Click(object sender, EventArgs e)
        {
            try
            {
                toolStripLastError.Text = "";
                if (acs500 == null)
                    return;
                if (acs500.RemoveCardType(Convert.ToInt16(textBox32.Text), Convert.ToInt16(txtTimeOut.Text)))
                    textBox32.BackColor = Color.Cyan;
                else
                    textBox32.BackColor = Color.Red;
            }
            catch (Exception ex)
            {

                MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Removes the permission type whose Int16 value is typed in textBox33.
        /// </summary>
        private void btnRemovePermissionType_Click(object sender, EventArgs e)
        {
            try
            {
                toolStripLastError.Text = "";
                if (acs500 == null)
                    return;
                if (acs500.RemovePermissionType(Convert.ToInt16(textBox33.Text), Convert.ToInt16(txtTimeOut.Text)))
                    textBox33.BackColor = Color.Cyan;
                else
                    textBox33.BackColor = Color.Red;
            }
            catch (Exception ex)
            {

                MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Reads the number of card types by ref into res and shows it in textBox34. On failure the
        /// box shows "ERROR" in red.
        /// </summary>
        private void btnCardTypeCount_Click(object sender, EventArgs e)
        {
            try
            {
                toolStripLastError.Text = "";
                if (acs500 == null)
                    return;
                int res = 0;
                if (acs500.GetCardTypeCount(ref res, Convert.ToInt16(txtTimeOut.Text)))
                {
                    textBox34.BackColor = Color.Cyan;
                    textBox34.Text = res.ToString();
                }
                else
                {
                    textBox34.Text = "ERROR";
                    textBox34.BackColor = Color.Red;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Reads the number of permission types into textBox35, using the same success and failure
        /// display as the other count handlers.
        /// </summary>
        private void btnPermissionTypeCount_Click(object sender, EventArgs e)
        {
            try
            {
                toolStripLastError.Text = "";
                if (acs500 == null)
                    return;
                int res = 0;
                if (acs500.GetPermissionTypeCount(ref res, Convert.ToInt16(txtTimeOut.Text)))
                {
                    textBox35.BackColor = Color.Cyan;
                    textBox35.Text = res.ToString();
                }
                else
                {
                    textBox35.Text = "ERROR";
                    textBox35.BackColor = Color.Red;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Adds the text of textBox37 to the cancel list.
        /// </summary>
        private void btnCancelListAdd_Click(object sender, EventArgs e)
        {
            try
            {
                toolStripLastError.Text = "";
                if (acs500 == null)
                    return;
                if (acs500.AddCancelList(textBox37.Text, Convert.ToInt16(txtTimeOut.Text)))
                    textBox37.BackColor = Color.Cyan;
                else
                    textBox37.BackColor = Color.Red;
            }
            catch (Exception ex)
            {

                MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Removes the text of textBox38 from the cancel list.
        /// </summary>
        private void btnCancelListRemove_Click(object sender, EventArgs e)
        {
            try
            {
                toolStripLastError.Text = "";
                if (acs500 == null)
                    return;
                if (acs500.RemoveCancelList(textBox38.Text, Convert.ToInt16(txtTimeOut.Text)))
                    textBox38.BackColor = Color.Cyan;
                else
                    textBox38.BackColor = Color.Red;
            }
            catch (Exception ex)
            {

                MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Reads the cancel-list count into textBox36. res stays 0 until the device fills it.
        /// </summary>
        private void btnCancelListCount_Click(object sender, EventArgs e)
        {
            try
            {
                toolStripLastError.Text = "";
                if (acs500 == null)
                    return;
                int res = 0;
                if (acs500.GetCancelListCount(ref res, Convert.ToInt16(txtTimeOut.Text)))
                {
                    textBox36.BackColor = Color.Cyan;
                    textBox36.Text = res.ToString();
                }
                else
                {
                    textBox36.Text = "ERROR";
                    textBox36.BackColor = Color.Red;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Cancel-list loop toggle. Like the other three loop buttons, it uses its Tag as the flag
        /// and queues DoTask only when IsRunning is false.
        /// </summary>
        private void btnCancelListAddLoop_Click(object sender, EventArgs e)
        {
            if (btnCancelListAddLoop.Tag != null)
            {
                btnCancelListAddLoop.BackColor = SystemColors.Control;
                btnCancelListAddLoop.Tag = null;
                return;
            }
            if (!IsRunning)
            {
                btnCancelListAddLoop.Tag = true;
                btnCancelListAddLoop.BackColor = Color.Red;
                ThreadPool.QueueUserWorkItem(DoTask);
            }
            else
            {
                btnCancelListAddLoop.Tag = true;
                btnCancelListAddLoop.BackColor = Color.Red;
            }
        }

        /// <summary>
        /// Sends two bytes, textBox39 first and textBox41 second, to WriteSectorInfo. Each must
        /// parse as 0 to 255, and both boxes receive the result colour.
        /// </summary>
        private void btnWriteSectorInfo_Click(object sender, EventArgs e)
        {

            try
            {
                toolStripLastError.Text = "";
                if (acs500 == null)
                    return;
                if (acs500.WriteSectorInfo(Convert.ToByte(textBox39.Text), Convert.ToByte(textBox41.Text), Convert.ToInt16(txtTimeOut.Text)))
                    textBox41.BackColor = textBox39.BackColor = Color.Cyan;

                else
                    textBox41.BackColor = textBox39.BackColor = Color.Red;
            }
            catch (Exception ex)
            {

                MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Passes the text of textBox40 unchanged to WriteEncryptionKey. Any format checking of the
        /// key happens inside that call, not here.
        /// </summary>
        private void btnWriteSectorKey_Click(object sender, EventArgs e)
        {
            try
            {
                toolStripLastError.Text = "";
                if (acs500 == null)
                    return;
                if (acs500.WriteEncryptionKey(textBox40.Text, Convert.ToInt16(txtTimeOut.Text)))
                    textBox40.BackColor = Color.Cyan;

                else
                    textBox40.BackColor = Color.Red;
            }
            catch (Exception ex)
            {

                MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Lets the user choose the logo folder. The path is stored only when the dialog returns
        /// OK, so cancelling keeps the previous path.
        /// </summary>
        private void button10_Click(object sender, EventArgs e)
        {
            if (folderBrowserDialog1.ShowDialog() == DialogResult.OK)
            {
                textBox42.Text = folderBrowserDialog1.SelectedPath;
            }
        }

        /// <summary>
        /// Uploads every file in the folder named in textBox42 as a logo. res starts as whether the
        /// folder exists. A missing folder yields an empty file list, and the box turns red. Each
        /// file name without its extension must parse as a byte and becomes the logo number. For
        /// example, "12.bmp" is sent as logo 12, while "logo.bmp" throws FormatException. Any
        /// failing file sets res to false, but the remaining files are still processed. The box
        /// turns cyan only if the folder exists and every file succeeds.
        /// </summary>
        private void button9_Click(object sender, EventArgs e)
        {
            bool res = Directory.Exists(textBox42.Text);
            string[] dirs = res ? Directory.GetFiles(textBox42.Text) : new string[0];
            foreach (string fl in dirs)
            {
                try
                {
                    // The using block disposes the image after the retries for this file are done,
                    // which releases the lock Image.FromFile holds on the file.
                    using (Image tmg = Image.FromFile(fl))
                    {
                        // Retry loop: a failed SetLogo asks whether to try again. Yes repeats the
                        // same call with the same image. No marks the whole run as failed.
                        while (true)
                        {
                            if (!acs500.SetLogo(tmg as Bitmap, Convert.ToByte(Path.GetFileNameWithoutExtension(fl)), Convert.ToInt16(txtTimeOut.Text)))
                            {
                                if (MessageBox.Show(fl + " Eklenemedi. Tekrar Denemek istermisiniz?", "ERROR", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                                    continue;
                                else
                                    res = false;
                            }
                            // Reached after a successful upload or after the user answers No, so
                            // each file leaves the loop exactly once.
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Load, parse and device exceptions all mark the run as failed. continue moves
                    // on to the next file instead of stopping the upload.
                    res = false;
                    MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK);
                    continue;
                }
            }
            // A single failed file is enough to turn the path box red, even when the other files
            // were uploaded.
            if (res)
                textBox42.BackColor = Color.Cyan;
            else
            {
                textBox42.BackColor = Color.Red;
            }


        }

        /// <summary>
        /// Formu kapatır
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            // After the base class raises Closed, the whole process is killed. This ends every
            // thread, including any DoTask work item started by the loop buttons, instead of
            // waiting for them to finish.
            base.OnClosed(e);
            Process.GetCurrentProcess().Kill();
        }

        /// <summary>
        /// Empty handler. Clicking the tab page does nothing.
        /// </summary>
        private void tabPage5_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Shared by the sector input controls. The sender's text is parsed as a byte and stored in
        /// sectorNo, which every key, data, value and crypto-key handler below reads. There is no
        /// catch here, so empty or non-numeric text makes Convert.ToByte throw out of the event
        /// handler.
        /// </summary>
        private void Sector_Changed(object sender, EventArgs e)
        {
            sectorNo = Convert.ToByte((sender as Control).Text);
        }

        /// <summary>
        /// Stores the block number typed in the sending control in blockNo, which the data and
        /// value handlers read. It uses the same byte parsing as Sector_Changed, with no catch.
        /// </summary>
        private void Block_Changed(object sender, EventArgs e)
        {
            blockNo = Convert.ToByte((sender as Control).Text);
        }

        /// <summary>
        /// Updates the device id on every text change. Intermediate states while typing, such as an
        /// empty box or "300", throw and show an error dialog. The previous DeviceId stays in
        /// effect until the text parses.
        /// </summary>
        private void textBox3_TextChanged(object sender, EventArgs e)
        {
            try
            {
                acs500.DeviceId = Convert.ToByte(textBox3.Text);
            }
            catch (Exception ex)
            {

                MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Writes new key A and key B values for the current sectorNo. It authenticates with
        /// loginType and the key in txtSectorKey. Both new-key boxes receive the result colour.
        /// </summary>
        private void button16_Click(object sender, EventArgs e)
        {
            try
            {
                if (acs500.WriteSectorKey(loginType, txtSectorKey.Text, txtKeyA.Text, txtKeyB.Text, sectorNo, Convert.ToInt16(txtTimeOut.Text)))
                    txtKeyA.BackColor = txtKeyB.BackColor = Color.Cyan;

                else
                    txtKeyA.BackColor = txtKeyB.BackColor = Color.Red;
            }
            catch (Exception ex)
            {

                MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Writes the text of textBox44 to the block chosen by sectorNo and blockNo, authenticating
        /// with loginType and the key in txtSectorKey.
        /// </summary>
        private void button13_Click(object sender, EventArgs e)
        {
            try
            {
                if (acs500.WriteData(loginType, txtSectorKey.Text, textBox44.Text, sectorNo, blockNo, Convert.ToInt16(txtTimeOut.Text)))
                    textBox44.BackColor = Color.Cyan;

                else
                    textBox44.BackColor = Color.Red;
            }
            catch (Exception ex)
            {

                MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Reads raw block data. res starts as an empty array, so if the device leaves it unchanged
        /// the box shows an empty string. The decoded bytes are shown on failure as well, so red
        /// only marks the call result, not an empty box.
        /// </summary>
        private void button15_Click(object sender, EventArgs e)
        {
            try
            {
                byte[] res = new byte[] { };
                if (acs500.ReadData(loginType, txtSectorKey.Text, ref res, sectorNo, blockNo, Convert.ToInt16(txtTimeOut.Text)))
                    textBox46.BackColor = Color.Cyan;
                else
                    textBox46.BackColor = Color.Red;
                // ASCII decoding turns each byte above 127 into '?', so binary block contents will
                // not appear exactly as stored.
                textBox46.Text = Encoding.ASCII.GetString(res);
            }
            catch (Exception ex)
            {

                MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Reads the block as text through the device call. res starts empty and is written to the
        /// box whether the call succeeds or fails.
        /// </summary>
        private void button17_Click(object sender, EventArgs e)
        {
            try
            {
                string res = "";
                if (acs500.ReadDataText(loginType, txtSectorKey.Text, ref res, sectorNo, blockNo, Convert.ToInt16(txtTimeOut.Text)))
                    textBox48.BackColor = Color.Cyan;

                else
                    textBox48.BackColor = Color.Red;

                textBox48.Text = res;
            }
            catch (Exception ex)
            {

                MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Writes the text of textBox49 to the current sector and block as text, authenticating
        /// with loginType and the key in txtSectorKey.
        /// </summary>
        private void button18_Click(object sender, EventArgs e)
        {
            try
            {
                if (acs500.WriteDataText(loginType, txtSectorKey.Text, textBox49.Text, sectorNo, blockNo, Convert.ToInt16(txtTimeOut.Text)))
                    textBox49.BackColor = Color.Cyan;

                else
                    textBox49.BackColor = Color.Red;
            }
            catch (Exception ex)
            {

                MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Calls WriteSectorKeyCrypto with only the key type, the sector key text and sectorNo. No
        /// new key values come from the form. The result colour goes on textBox50, which is not an
        /// argument.
        /// </summary>
        private void button19_Click(object sender, EventArgs e)
        {
            try
            {
                if (acs500.WriteSectorKeyCrypto(loginType, txtSectorKey.Text, sectorNo, Convert.ToInt16(txtTimeOut.Text)))
                    textBox50.BackColor = Color.Cyan;

                else
                    textBox50.BackColor = Color.Red;
            }
            catch (Exception ex)
            {

                MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Runs both when radioButton21 becomes checked and when it becomes unchecked. Checked
        /// selects KEY_A; any other state selects KEY_B. The chosen loginType is used by every
        /// later key and data call.
        /// </summary>
        private void radioButton21_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                if (radioButton21.Checked)
                    loginType = LoginType.KEY_A;
                else
                    loginType = LoginType.KEY_B;
            }
            catch (Exception ex)
            {

                MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Crypto text read. Unlike the plain reads, it passes no sector key from the form, only
        /// loginType, sectorNo and blockNo. On failure the box shows "hata" in red instead of any
        /// partial result.
        /// </summary>
        private void button20_Click(object sender, EventArgs e)
        {
            try
            {
                string res = "";
                if (acs500.ReadDataCryptoText(loginType, ref res, sectorNo, blockNo, Convert.ToInt16(txtTimeOut.Text)))
                {
                    textBox47.BackColor = Color.Cyan;
                    textBox47.Text = res;

                }

                else
                {
                    textBox47.BackColor = Color.Red;
                    textBox47.Text = "hata";
                }

            }
            catch (Exception ex)
            {

                MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

        }

        /// <summary>
        /// Crypto read with the same arguments and failure display as the crypto text read, writing
        /// into textBox52.
        /// </summary>
        private void button22_Click(object sender, EventArgs e)
        {
            try
            {
                string res = "";
                if (acs500.ReadDataCrypto(loginType, ref res, sectorNo, blockNo, Convert.ToInt16(txtTimeOut.Text)))
                {
                    textBox52.BackColor = Color.Cyan;
                    textBox52.Text = res;

                }

                else
                {
                    textBox52.BackColor = Color.Red;
                    textBox52.Text = "hata";
                }

            }
            catch (Exception ex)
            {

                MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

        }

        /// <summary>
        /// Writes the text of textBox51 through the crypto text path to the current sector and
        /// block, without a sector key argument.
        /// </summary>
        private void button21_Click(object sender, EventArgs e)
        {
            try
            {
                if (acs500.WriteDataTextCrypto(loginType, textBox51.Text, sectorNo, blockNo, Convert.ToInt16(txtTimeOut.Text)))
                    textBox51.BackColor = Color.Cyan;

                else
                    textBox51.BackColor = Color.Red;
            }
            catch (Exception ex)
            {

                MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

        }

        /// <summary>
        /// Writes the text of textBox53 through the crypto path to the current sector and block. It
        /// passes the same arguments as the crypto text write.
        /// </summary>
        private void button23_Click(object sender, EventArgs e)
        {

            try
            {
                if (acs500.WriteDataCrypto(loginType, textBox53.Text, sectorNo, blockNo, Convert.ToInt16(txtTimeOut.Text)))
                    textBox53.BackColor = Color.Cyan;

                else
                    textBox53.BackColor = Color.Red;
            }
            catch (Exception ex)
            {

                MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

        }

        /// <summary>
        /// Fetches the device log into buffer, which starts as null and is decoded only when the
        /// call returns true. On failure the box shows "HATA" in red.
        /// </summary>
        private void btnGetLog_Click(object sender, EventArgs e)
        {
            try
            {
                byte[] buffer = null;
                if (acs500.GetLog(ref buffer, Convert.ToInt16(txtTimeOut.Text)))
                {
                    textBox4.Text = Encoding.ASCII.GetString(buffer);
                    textBox4.BackColor = Color.Cyan;
                }
                else
                {
                    textBox4.Text = "HATA";
                    textBox4.BackColor = Color.Red;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Asks the device for the crypto key of the current sectorNo. A null return is treated as
        /// failure: the box is cleared and turned red. Any non-null string, even an empty one,
        /// counts as success.
        /// </summary>
        private void button24_Click(object sender, EventArgs e)
        {
            try
            {
                string key = acs500.GetCryptoKey(sectorNo, Convert.ToInt16(txtTimeOut.Text));
                if (key != null)
                {
                    textBox55.Text = key;
                    textBox55.BackColor = Color.Cyan;

                }
                else
                {
                    textBox55.BackColor = Color.Red;
                    textBox55.Text = "";
                }

            }
            catch (Exception ex)
            {

                MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Reads a decimal value from the current block. res starts at 0 and is shown whether the
        /// call succeeds or fails, so a red box may still show 0.
        /// </summary>
        private void button14_Click(object sender, EventArgs e)
        {
            try
            {
                decimal res = 0;
                if (acs500.ReadValue(loginType, txtSectorKey.Text, ref res, sectorNo, blockNo, Convert.ToInt16(txtTimeOut.Text)))
                    textBox45.BackColor = Color.Cyan;

                else
                    textBox45.BackColor = Color.Red;
                textBox45.Text = res.ToString();
            }
            catch (Exception ex)
            {

                MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Convert.ToDecimal parses with the current culture, so the decimal separator typed in
        /// textBox43 must match the system locale. For example, on a comma-decimal locale "1,5"
        /// parses as one and a half.
        /// </summary>
        private void button11_Click(object sender, EventArgs e)
        {
            try
            {
                if (acs500.WriteValue(loginType, txtSectorKey.Text, Convert.ToDecimal(textBox43.Text), sectorNo, blockNo, Convert.ToInt16(txtTimeOut.Text)))
                    textBox43.BackColor = Color.Cyan;
                else
                    textBox43.BackColor = Color.Red;
            }
            catch (Exception ex)
            {

                MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Convert.ToBoolean on the selected index maps 0 to false and any other index to true.
        /// With nothing selected the index is -1, which also maps to true.
        /// </summary>
        private void btnSetRoleState_Click(object sender, EventArgs e)
        {
            try
            {
                if (acs500.SetRoleState(Convert.ToBoolean(this.comboBox7.SelectedIndex), Convert.ToInt16(txtTimeOut.Text)))

                    comboBox7.BackColor = Color.Cyan;
                else
                    comboBox7.BackColor = Color.Red;
            }
            catch (Exception ex)
            {

                MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// On success the boolean is turned into a combo index, false to 0 and true to 1, so
        /// comboBox10 must list its two states in that order. On failure the selection is cleared
        /// with -1.
        /// </summary>
        private void btnGetRoleState_Click(object sender, EventArgs e)
        {
            try
            {
                bool res = false;
                if (acs500.GetRoleState(ref res, Convert.ToInt16(txtTimeOut.Text)))
                {
                    comboBox10.SelectedIndex = Convert.ToInt16(res);
                    comboBox10.BackColor = Color.Cyan;

                }
                else
                {
                    comboBox10.BackColor = Color.Red;
                    comboBox10.SelectedIndex = -1;
                }
            }
            catch (Exception ex)
            {

                MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Reads the number of log entries by ref into buffer. It shows the count in cyan, or
        /// "HATA" in red on failure.
        /// </summary>
        private void button25_Click(object sender, EventArgs e)
        {
            try
            {
                int buffer = 0;
                if (acs500.GetLogCount(ref buffer, Convert.ToInt16(txtTimeOut.Text)))
                {
                    textBox57.Text = buffer.ToString();
                    textBox57.BackColor = Color.Cyan;
                }
                else
                {
                    textBox57.Text = "HATA";
                    textBox57.BackColor = Color.Red;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Empty handler. Clicking the label does nothing.
        /// </summary>
        private void label9_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Scans reader ids from txtStartReaderId to txtEndReaderId, inclusive. Each id is set as
        /// DeviceId and probed with CheckDevice, and the id is listed when the device answers. The
        /// bounds are parsed as bytes (0 to 255) but held in ints, so with an end of 255 the
        /// counter stops at 256 instead of wrapping to 0 and looping forever. A start greater than
        /// end skips the loop and only writes the two status lines. These lines are appended to the
        /// end of listBox1, while the visitor-clear handler inserts at the top.
        /// </summary>
        private void button26_Click(object sender, EventArgs e)
        {
            try
            {
                int start = Convert.ToByte(txtStartReaderId.Text);
                int end = Convert.ToByte(txtEndReaderId.Text);
                short timeout = Convert.ToInt16(txtTimeOut.Text);

                listBox1.Items.Add("Searching Reader");
                for (; start <= end; start++)
                {
                    acs500.DeviceId = (byte)start;
                    if (acs500.CheckDevice(timeout))
                        listBox1.Items.Add("ReaderId=" + start.ToString());
                    // DoEvents keeps the form repainting during a long scan. It also lets other
                    // clicks run in the middle of the scan, and those may change DeviceId.
                    Application.DoEvents();
                }
                listBox1.Items.Add("Finished Search");
                // The id typed in textBox3 is restored only after the loop finishes. If an
                // exception interrupts the scan, DeviceId stays at the last probed id.
                acs500.DeviceId = Convert.ToByte(textBox3.Text);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
