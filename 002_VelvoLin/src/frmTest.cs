/*
 * A Windows Forms test panel for an access-control reader held in the acs500 field. Opening the
 * port creates the device object, attaches its events, connects over serial or TCP, and then sets
 * the device id and crypto. Each command button sends one call with the timeout from txtTimeOut.
 * It reports the result as a listBox1 entry or by colouring the related inputs cyan for success
 * and red for failure. The loop buttons mark themselves through Tag and start DoTask on the thread
 * pool. DoTask keeps re-invoking the marked handlers on the UI thread until no mark is left or
 * closing clears IsRunning.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Net;

namespace GalbeTix
{
    public partial class frmTest : Form
    {
        private byte sectorNo = 1;

        public frmTest()
        {
            InitializeComponent();
            // Index 0 takes the serial path in btnOpenPort_Click and index 1 the TCP path, so the
            // list order must stay serial first and TCP second.
            cboCommunication.SelectedIndex = 0;
            // Turns off the Windows Forms check that throws when a control is touched from another
            // thread; DoTask reads Tag and sets BackColor from a thread-pool thread.
            CheckForIllegalCrossThreadCalls = false;
           comboBox1.SelectedIndex=0;
           comboBox3.SelectedIndex=0;
           // Default baud rate; btnOpenPort_Click parses this text with Convert.ToInt32 when the
           // serial connection opens.
           comboBox2.Text="115200";
           comboBox9.SelectedIndex=0;
           comboBox4.SelectedIndex=0;
           comboBox5.SelectedIndex=0;
           comboBox6.SelectedIndex=0;
           comboBox8.SelectedIndex=0;
           comboBox7.SelectedIndex = 0;
        }

        
        private void cboCommunication_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (cboCommunication.SelectedIndex == 1)
            {
                // Both panels share the same rectangle and only one is visible, so the TCP panel
                // is moved onto the serial panel's bounds before being shown.
                pnlTCP.Bounds = pnlCom.Bounds;
                pnlCom.Visible = false;
                pnlTCP.Visible = true;
            }
            else
            {
                pnlTCP.Bounds = pnlCom.Bounds;
                pnlCom.Visible = true;
                pnlTCP.Visible = false;

            }
        }

        private void btnOpenPort_Click(object sender, EventArgs e)
        {
            // Only one device object exists at a time; it is cleared again only by closing, by a
            // failed connect, or in the catch below.
            if (acs500 != null)
                return;
            try
            {
                acs500 = new AppManager.AddIns.ACS500();
                // Connection-state and log handlers are attached before Connect, so any such event
                // raised while connecting already reaches the status strip and the log list.
                acs500.OnConnect += new AppManager.AddIns.ConnectionStateHandler(acs500_OnConnect);
                acs500.OnDisconnect += new AppManager.AddIns.ConnectionStateHandler(acs500_OnDisconnect);
                acs500.OnLogReceive += new AppManager.AddIns.LogReceiveHandler(acs500_OnLogReceive);
                if (cboCommunication.SelectedIndex == 0)
                {
                    // The port name is "COM" plus the text box value; for example "3" becomes
                    // "COM3". The baud rate is the combo text, 115200 by default.
                    if (acs500.Connect("COM" + txtComPort.Text, Convert.ToInt32(comboBox2.Text)))
                    {

                        // The error-message handler is attached only after a successful connect,
                        // as is the device id below.
                        acs500.OnErrorMessage += new AppManager.AddIns.ErrorMessageHandler(acs500_OnErrorMessage);
                        listBox1.Items.Insert(0,"COM" + txtComPort.Text + " is Opened "+DateTime.Now.ToString());
                        btnOpenPort.Enabled = false;
                        btnClosePort.Enabled = true;
                        // textBox3 must hold 0–255; Convert.ToByte throws on anything else, and
                        // the catch then disposes the freshly connected object.
                        acs500.DeviceId = Convert.ToByte(textBox3.Text);
                    }
                    else
                    {
                        listBox1.Items.Insert(0,"COM" + txtComPort.Text + " isn't Opened " + DateTime.Now.ToString());
                        // Dropping the failed object lets the guard at the top allow another
                        // attempt on the next click.
                        acs500 = null;
                    }
                }
                else
                {
                    if (acs500.Connect(System.Net.IPAddress.Parse(txtTCPIP.Text.Replace(" ", "")), Convert.ToInt32(txtTCPIPPort.Value)))
                    {
                        acs500.OnErrorMessage += new AppManager.AddIns.ErrorMessageHandler(acs500_OnErrorMessage);
                        listBox1.Items.Insert(0,txtTCPIP.Text + " is Connected  " + DateTime.Now.ToString());
                        btnOpenPort.Enabled = false;
                        btnClosePort.Enabled = true;
                        acs500.DeviceId = Convert.ToByte(textBox3.Text);
                    }
                    else
                    {
                        listBox1.Items.Insert(0,txtTCPIP.Text + " is not Connected  " + DateTime.Now.ToString());
                        acs500 = null;
                    }

                }
                // The null test tells success from failure here, because both failed branches
                // above have cleared acs500.
                if (acs500 != null)
                {
                    acs500.WriteReadCrypto =new AppManager.AddIns.Crypto.SimpleCrypto() ;
                }
            }
            catch (Exception ex)
            {
                // Any exception during setup disposes the device, resets the buttons to the closed
                // state and shows the exception text in the status strip.
                acs500.Dispose();
                acs500 = null;
                btnOpenPort.Enabled = true;
                btnClosePort.Enabled = false;
                toolStripLastError.Text = ex.Message;
            }
        }

        /// <summary>
        /// Log records are passed to the UI thread with the synchronous Invoke, so this handler
        /// returns only after the list has been updated. The raw bytes ride in the EventHandler's
        /// sender slot, and Remove is set true for every record.
        /// </summary>
        bool acs500_OnLogReceive(AppManager.AddIns.IDevice device, byte deviceId, byte[] data, ref bool Remove)
        {
            Remove = true;
            Invoke(new EventHandler(SetLogText), data, null);
            return true;
        }
        void SetLogText(object o, EventArgs e)
        {
            // The payload is decoded as ASCII, so bytes above 127 show as '?'. Inserting at index
            // 0 keeps the newest entry at the top, the same as every other log line in this form.
            listBox1.Items.Insert(0, "Log :" + ASCIIEncoding.ASCII.GetString((byte[])o));
        }
        /// <summary>
        /// The state argument is ignored; which event fired decides the label text.
        /// </summary>
        void acs500_OnDisconnect(AppManager.AddIns.IDevice device, bool state)
        {
            toolStripReaderState.Text = "Disconnected";
        }

        void acs500_OnConnect(AppManager.AddIns.IDevice device, bool state)
        {
            toolStripReaderState.Text = "Connected";
        }

        void acs500_OnErrorMessage(AppManager.AddIns.IDevice device, int errorNo, string message)
        {
            toolStripLastError.Text = message;
        }

        /// <summary>
        /// Clearing IsRunning makes DoTask's while condition fail on its next pass, so any running
        /// loop stops once its current handler call has returned.
        /// </summary>
        private void btnClosePort_Click(object sender, EventArgs e)
        {
            if (acs500 != null)
            {
                IsRunning = false;
                acs500.Dispose();
                acs500 = null;
                btnOpenPort.Enabled = true;
                btnClosePort.Enabled = false;
                this.listBox1.Items.Insert(0,"Disposed Reader "+DateTime.Now.ToString());
                IsRunning = false;
            }
        }

        /// <summary>
        /// This and the other single-shot handlers have no try/catch. A non-numeric timeout, or one
        /// above 32767, throws from Convert.ToInt16. When the call comes from DoTask, Invoke
        /// re-throws that exception on the worker thread, where DoTask catches it.
        /// </summary>
        private void btnCheck_Click(object sender, EventArgs e)
        {
            toolStripLastError.Text = "";
            if (acs500 == null) return;
            if (acs500.CheckDevice(Convert.ToInt16(txtTimeOut.Text)))
            {
                this.listBox1.Items.Insert(0, "Checked:True" + DateTime.Now.ToString());
            }
            else
            {
                this.listBox1.Items.Insert(0,  "Checked:False" + DateTime.Now.ToString());
            }
        }

        /// <summary>
        /// Clicking toggles the loop mark. A non-null Tag means the command repeats, shown in red.
        /// A new worker is queued only when none is running, because a running DoTask picks up
        /// newly set marks on its next pass.
        /// </summary>
        private void btnLoopCheck_Click(object sender, EventArgs e)
        {
            if (btnLoopCheck.Tag != null)
            {
                btnLoopCheck.BackColor = SystemColors.Control;
                btnLoopCheck.Tag = null;
            }
            else
            {
                if (!IsRunning)
                {
                    btnLoopCheck.Tag = true;
                    btnLoopCheck.BackColor = Color.Red;
                    System.Threading.ThreadPool.QueueUserWorkItem(DoTask);
                }
                else
                {
                    btnLoopCheck.Tag = true;
                    btnLoopCheck.BackColor = Color.Red;
                }
            }
        }

        private void btnSelecCard_Click(object sender, EventArgs e)
        {
            toolStripLastError.Text = "";
            if (acs500 == null) return;
            // An empty or null result counts as failure, and the reason is read from LastError.
            string CardNumber =acs500.SelectCard(Convert.ToInt16(txtTimeOut.Text));
            if (CardNumber==null || CardNumber =="")
                this.listBox1.Items.Insert(0, acs500.LastError.Message + " " + DateTime.Now.ToString());
            else
            {
                // The reader returns the number as hex text; for example "1A2B" parses to 6699.
                // The decimal value goes to the clipboard while the hex form is logged.
                long number = long.Parse(CardNumber, System.Globalization.NumberStyles.HexNumber);
                // Clipboard access needs the UI thread, and it has it even in loop mode because
                // DoTask calls this handler through Invoke.
                Clipboard.SetData(DataFormats.Text, number);
                this.listBox1.Items.Insert(0, "Card Number:" + CardNumber + " " + DateTime.Now.ToString());
            }
        }

        /// <summary>
        /// Same toggle pattern as btnLoopCheck_Click, for the card-select loop.
        /// </summary>
        private void btnLoopSelectCard_Click(object sender, EventArgs e)
        {
            if (btnLoopSelectCard.Tag != null)
            {
                btnLoopSelectCard.BackColor = SystemColors.Control;
                btnLoopSelectCard.Tag = null;
            }
            else
            {
                if (!IsRunning)
                {
                    btnLoopSelectCard.Tag = true;
                    btnLoopSelectCard.BackColor = Color.Red;
                    System.Threading.ThreadPool.QueueUserWorkItem(DoTask);
                }
                else
                {
                    btnLoopSelectCard.Tag = true;
                    btnLoopSelectCard.BackColor = Color.Red;
                }
            }
        }

        private void btnRole_Click(object sender, EventArgs e)
        {
            toolStripLastError.Text = "";
            if (acs500 == null) return;
            // Sends the literal text "Confirm" with the common timeout; on failure the log shows
            // LastError.
            if (acs500.SetConfirmMessage("Confirm", Convert.ToInt16(txtTimeOut.Text)))
            {
                this.listBox1.Items.Insert(0, "Confirm:True " +DateTime.Now.ToString());
            }
            else
            {
                this.listBox1.Items.Insert(0, "Confirm:false Error:" + acs500.LastError.Message + " " +DateTime.Now.ToString());
            }
        }

        /// <summary>
        /// Same toggle pattern, for the confirm-message loop.
        /// </summary>
        private void btnLoopRole_Click(object sender, EventArgs e)
        {
            if (btnLoopRole.Tag != null)
            {
                btnLoopRole.BackColor = SystemColors.Control;
                btnLoopRole.Tag = null;
            }
            else
            {
                if (!IsRunning)
                {
                    btnLoopRole.Tag = true;
                    btnLoopRole.BackColor = Color.Red;
                    System.Threading.ThreadPool.QueueUserWorkItem(DoTask);
                }
                else
                {
                    btnLoopRole.Tag = true;
                    btnLoopRole.BackColor = Color.Red;
                }
            }
        }

        private void btnError_Click(object sender, EventArgs e)
        {
            toolStripLastError.Text = "";
            if (acs500 == null) return;
            // Sends the literal text "Error"; it mirrors btnRole_Click.
            if (acs500.SetErrorMessage("Error", Convert.ToInt16(txtTimeOut.Text)))
            {
                this.listBox1.Items.Insert(0, "Error:True "  + DateTime.Now.ToString());
            }
            else
            {
                this.listBox1.Items.Insert(0, "Error:false Error:" + acs500.LastError.Message + " " + DateTime.Now.ToString());
            }
        }

        /// <summary>
        /// Same toggle pattern, for the error-message loop.
        /// </summary>
        private void btnLoopError_Click(object sender, EventArgs e)
        {
            if (btnLoopError.Tag != null)
            {
                btnLoopError.BackColor = SystemColors.Control;
                btnLoopError.Tag = null;
            }
            else
            {
                if (!IsRunning)
                {
                    btnLoopError.Tag = true;
                    btnLoopError.BackColor = Color.Red;
                    System.Threading.ThreadPool.QueueUserWorkItem(DoTask);
                }
                else
                {
                    btnLoopError.Tag = true;
                    btnLoopError.BackColor = Color.Red;
                }
            }
        }

        private void button12_Click(object sender, EventArgs e)
        {
            listBox1.Items.Clear();
        }

        private void btnClearWhiteList_Click(object sender, EventArgs e)
        {
            toolStripLastError.Text = "";
            if (acs500 == null) return;
            if (acs500.ClearWhiteList(Convert.ToInt16(txtTimeOut.Text)))
            {
                this.listBox1.Items.Insert(0, "Clear White List:True " + DateTime.Now.ToString());
            }
            else
            {
                this.listBox1.Items.Insert(0, "Clear White List:false Error:" + acs500.LastError.Message + " " + DateTime.Now.ToString());
            }
        }

        /// <summary>
        /// Unlike most handlers, this one does not blank toolStripLastError first, so an older
        /// message stays visible.
        /// </summary>
        private void btnClearBlackList_Click(object sender, EventArgs e)
        {
            if (acs500 == null) return;
            if (acs500.ClearBlackList(Convert.ToInt16(txtTimeOut.Text)))
            {
                this.listBox1.Items.Insert(0, "Clear Black List:True " + DateTime.Now.ToString());
            }
            else
            {
                this.listBox1.Items.Insert(0, "Clear Black List:false Error:" + acs500.LastError.Message + " " + DateTime.Now.ToString());
            }
        }

        private void btnClearLogs_Click(object sender, EventArgs e)
        {
            toolStripLastError.Text = "";
            if (acs500 == null) return;
            if (acs500.RemoveAllLog(Convert.ToInt16(txtTimeOut.Text)))
            {
                this.listBox1.Items.Insert(0, "Clear Logs List:True " + DateTime.Now.ToString());
            }
            else
            {
                this.listBox1.Items.Insert(0, "Clear Logs List:false Error:" + acs500.LastError.Message + " " + DateTime.Now.ToString());
            }
        }

        private void btnClearCardList_Click(object sender, EventArgs e)
        {
            toolStripLastError.Text = "";
            if (acs500 == null) return;
            if (acs500.ClearCardList(Convert.ToInt16(txtTimeOut.Text)))
            {
                this.listBox1.Items.Insert(0, "Clear Card List:True " + DateTime.Now.ToString());
            }
            else
            {
                this.listBox1.Items.Insert(0, "Clear Card List:false  Error:" + acs500.LastError.Message + " " + DateTime.Now.ToString());
            }
        }

        /// <summary>
        /// Like the black-list clear, this leaves the previous status-strip error in place.
        /// </summary>
        private void button7_Click(object sender, EventArgs e)
        {
            if (acs500 == null) return;
            if (acs500.ClearLostList(Convert.ToInt16(txtTimeOut.Text)))
            {
                this.listBox1.Items.Insert(0, "Clear Lost List:True " + DateTime.Now.ToString());
            }
            else
            {
                this.listBox1.Items.Insert(0, "Clear Lost List:false Error:" + acs500.LastError.Message + " " + DateTime.Now.ToString());
            }
        }

        /// <summary>
        /// The failure line carries no LastError text, only True or False; the permission-type
        /// clear below does the same.
        /// </summary>
        private void btnClearCardType_Click(object sender, EventArgs e)
        {
            if (acs500 == null) return;
            if ( acs500.ClearCardType(Convert.ToInt16(txtTimeOut.Text)))
            {
                this.listBox1.Items.Insert(0, "Clear Card Type :True " + DateTime.Now.ToString());
            }
            else
            {
                this.listBox1.Items.Insert(0, "Clear Card Type :False " + DateTime.Now.ToString());
            }
        }

        private void btnClearPermissionType_Click(object sender, EventArgs e)
        {
            if (acs500 == null) return;
            if ( acs500.ClearPermissionType(Convert.ToInt16(txtTimeOut.Text)))
            {
                this.listBox1.Items.Insert(0, "Clear permission Type :True " + DateTime.Now.ToString());
            }
            else
            {
                this.listBox1.Items.Insert(0, "Clear permission  Type :False " + DateTime.Now.ToString());
            }
        }

        private void btnClearCancelList_Click(object sender, EventArgs e)
        {
            toolStripLastError.Text = "";
            if (acs500 == null) return;
            if (acs500.ClearCancelList(Convert.ToInt16(txtTimeOut.Text)))
            {
                this.listBox1.Items.Insert(0, "Clear Cancel List:True " + DateTime.Now.ToString());
            }
            else
            {
                this.listBox1.Items.Insert(0, "Clear Cancel List:false Error:" + acs500.LastError.Message + " " + DateTime.Now.ToString());
            }
        }

        private void btnSetCardNumber_Click(object sender, EventArgs e)
        {
            toolStripLastError.Text = "";
            if (acs500 == null) return;
            // The three card fields are sent as one array in the order textBox6, textBox8,
            // textBox7, with textBox1 as a separate argument. All four boxes are coloured
            // together, because the call gives a single result.
            if (acs500.AddCard(new string[] {textBox6.Text,textBox8.Text,textBox7.Text}, textBox1.Text, Convert.ToInt16(txtTimeOut.Text)))
            {
                textBox7.BackColor = textBox8.BackColor = textBox6.BackColor = textBox1.BackColor = Color.Cyan;
            }
            else
            {
                textBox7.BackColor = textBox8.BackColor = textBox6.BackColor = textBox1.BackColor = Color.Red;
            }
        }

        private void btnRemoveCardNumber_Click(object sender, EventArgs e)
        {
            toolStripLastError.Text = "";
            if (acs500 == null) return;
            if (acs500.RemoveCard(textBox2.Text, Convert.ToInt16(txtTimeOut.Text)))
            {
                textBox2.BackColor = Color.Cyan;
            }
            else
            {
                textBox2.BackColor = Color.Red;
            }
        }

        private void btnSetTime_Click(object sender, EventArgs e)
        {
            toolStripLastError.Text = "";
            if (acs500 == null) return;
            if (acs500.SetTime(dateTimePicker1.Value, Convert.ToInt16(txtTimeOut.Text)))
            {
                dateTimePicker1.BackColor = Color.Cyan;
            }
            else
            {
                dateTimePicker1.BackColor =Color.Red;
            }
        }

        private void btnGetTime_Click(object sender, EventArgs e)
        {
            toolStripLastError.Text = "";
            if (acs500 == null) return;
            // Holds DateTime.MinValue until GetTime fills it through ref; it is shown only when
            // the call succeeds.
            DateTime time = new DateTime() ;
            if (acs500.GetTime(ref time, Convert.ToInt16(txtTimeOut.Text)))
            {
                // Shown as day.month.year with a 24-hour clock.
                textBox5.Text = time.ToString("dd.MM.yyyy HH:mm:ss");
                textBox5.BackColor = Color.Cyan;
            }
            else
            {
                textBox5.Text = acs500.LastError.Message;
                textBox5.BackColor = Color.Red;
            }
        }

        private void btnSetRolePeriod_Click(object sender, EventArgs e)
        {
            toolStripLastError.Text = "";
            if (acs500 == null) return;
            // The combo index is sent directly as the period byte. Index -1, meaning no selection,
            // would make Convert.ToByte throw, which the constructor avoids by selecting 0.
            if (acs500.SetRoleTime(Convert.ToByte(comboBox1.SelectedIndex), Convert.ToInt16(txtTimeOut.Text)))
            {
                comboBox1.BackColor = Color.Cyan;
            }
            else
            {
                comboBox1.BackColor = Color.Red;
            }
        }

        private void btnSetReaderType_Click(object sender, EventArgs e)
        {
            toolStripLastError.Text = "";
            if (acs500 == null) return;
            // The combo index is cast straight to DeviceType, so the combo items must follow the
            // enum's order from its first value.
            if (acs500.SetDeviceType((AppManager.AddIns.DeviceType)comboBox3.SelectedIndex, Convert.ToInt16(txtTimeOut.Text)))
            {
                comboBox3.BackColor = Color.Cyan;
            }
            else
            {
                comboBox3.BackColor = Color.Red;
            }
        }

        private void btnOriontation_Click(object sender, EventArgs e)
        {
            toolStripLastError.Text = "";
            if (acs500 == null) return;
            // An offset of one maps combo item 0 to enum value 1, item 1 to 2, and so on.
            if (acs500.SetDeviceOriantation((AppManager.AddIns.DeviceOriantation)(comboBox9.SelectedIndex + 1), Convert.ToInt16(txtTimeOut.Text)))
            {
                comboBox9.BackColor = Color.Cyan;
            }
            else
            {
                comboBox9.BackColor = Color.Red;

            }
        }

        private void btnSetWorkType_Click(object sender, EventArgs e)
        {
            toolStripLastError.Text = "";
            if (acs500 == null) return;
            // The same offset of one is applied for DeviceWorkType.
            if (acs500.SetWorkType((AppManager.AddIns.DeviceWorkType)(comboBox4.SelectedIndex + 1), Convert.ToInt16(txtTimeOut.Text)))
            {
                comboBox4.BackColor = Color.Cyan;
            }
            else
            {
                comboBox4.BackColor = Color.Red;
            }
        }

        private void btnSetMainReader_Click(object sender, EventArgs e)
        {
            toolStripLastError.Text = "";
            if (acs500 == null) return;
            // Convert.ToBoolean on an int gives false for 0 and true otherwise, so item 0 means
            // false and item 1 means true.
            if (acs500.SetMainDevice(Convert.ToBoolean(comboBox5.SelectedIndex), Convert.ToInt16(txtTimeOut.Text)))
            {
                comboBox5.BackColor = Color.Cyan;
            }
            else
            {
                comboBox5.BackColor = Color.Red;
            }
        }

        private void btnSetKeypad_Click(object sender, EventArgs e)
        {
            toolStripLastError.Text = "";
            if (acs500 == null) return;
            // Same index-to-bool mapping as the main-reader setting: item 0 turns the keypad
            // setting off.
            if (acs500.SetKeypad(Convert.ToBoolean(comboBox6.SelectedIndex),Convert.ToInt16(txtTimeOut.Text)))
            {
                comboBox6.BackColor = Color.Cyan;
            }
            else
            {
                comboBox6.BackColor = Color.Red;

            }
        }

        private void btnAntipassback_Click(object sender, EventArgs e)
        {
            toolStripLastError.Text = "";
            if (acs500 == null) return;
            // The index is cast to the Antipasspack enum without an offset, so item 0 maps to the
            // enum's zero value.
            if (acs500.SetAntipassback((AppManager.AddIns.Antipasspack)Convert.ToInt16(comboBox8.SelectedIndex), Convert.ToInt16(txtTimeOut.Text)))
            {
                comboBox8.BackColor = Color.Cyan;
            }
            else
            {
                comboBox8.BackColor = Color.Red;
            }
        }

        /// <summary>
        /// Worker for every loop button; it is queued from the UI thread by the toggle handlers.
        /// </summary>
        private void DoTask(object o)
        {
            // The lock covers only the check-and-set of IsRunning. Two queued workers therefore
            // cannot both pass; the second returns at once and the first serves all the marks.
            lock (this)
            {
                if (IsRunning) return;
                IsRunning = true;
            }
            bool doAgain = true;
            try
            {
                // Each pass runs every marked command once, in a fixed order. A command's order in
                // this list sets how often it runs relative to the others, since all of them run
                // once per pass.
                while (IsRunning)
                {
                    // doAgain starts false on each pass, and any set Tag turns it back on. If all
                    // the marks are clear, the loop breaks after resetting every button's colour.
                    doAgain = false;
                    if (btnLoopCheck.Tag != null)
                    {
                        doAgain = true;
                        // Invoke runs the click handler synchronously on the UI thread with null
                        // arguments; the handlers do not read sender or e.
                        Invoke(new EventHandler(btnCheck_Click), null, null);
                    }
                    else
                    {
                        btnLoopCheck.BackColor = SystemColors.Control;
                    }
                    if (btnLoopSelectCard.Tag != null)
                    {
                        doAgain = true;
                        Invoke(new EventHandler(btnSelecCard_Click), null, null);
                    }
                    else
                    {
                        btnLoopSelectCard.BackColor = SystemColors.Control;
                    }
                    if (btnLoopRole.Tag != null)
                    {
                        doAgain = true;
                        Invoke(new EventHandler(btnRole_Click), null, null);
                    }
                    else
                    {
                        btnLoopRole.BackColor = SystemColors.Control;
                    }
                    if (btnLoopError.Tag != null)
                    {
                        doAgain = true;
                        Invoke(new EventHandler(btnError_Click), null, null);
                    }
                    else
                    {
                        btnLoopError.BackColor = SystemColors.Control;
                    }
                    if (button6.Tag != null)
                    {
                        doAgain = true;
                        // button6 is the black-list-add loop toggle; see button6_Click.
                        Invoke(new EventHandler(btnBlackListAdd_Click), null, null);
                    }
                    else
                    {
                        button6.BackColor = SystemColors.Control;
                    }
                    if (btnWhiteListAddLoop.Tag != null)
                    {
                        doAgain = true;
                        Invoke(new EventHandler(btnWhiteListAdd_Click), null, null);
                    }
                    else
                    {
                        btnWhiteListAddLoop.BackColor = SystemColors.Control;
                    }
                    if (btnLostListAddLoop.Tag != null)
                    {
                        doAgain = true;
                        Invoke(new EventHandler(btnLostListAdd_Click), null, null);
                    }
                    else
                    {
                        btnLostListAddLoop.BackColor = SystemColors.Control;
                    }
                    if (btnVisitorListAddLoop.Tag != null)
                    {
                        doAgain = true;
                        Invoke(new EventHandler(btnVisitorListAdd_Click), null, null);
                    }
                    else
                    {
                        btnVisitorListAddLoop.BackColor = SystemColors.Control;
                    }
                    if (btnCancelListAddLoop.Tag != null)
                    {
                        doAgain = true;
                        Invoke(new EventHandler(btnCancelListAdd_Click), null, null);
                    }
                    else
                    {
                        btnCancelListAddLoop.BackColor = SystemColors.Control;
                    }

                    // Leaving on this path, or by an exception, always reaches the IsRunning reset
                    // below.
                    if (!doAgain)
                        break;
                }
            }
            catch (Exception ex)
            {
                // An exception from any looped handler arrives here through Invoke.
                // GetBaseException gives the innermost message, and the loop ends.
                toolStripLastError.Text = ex.GetBaseException().Message;
            }
            // Cleared here so the next loop toggle queues a fresh worker.
            IsRunning = false;

        }

        private void button2_Click(object sender, EventArgs e)
        {
            OpenFileDialog dlogBitmap = new OpenFileDialog();
            dlogBitmap.Filter = "Bitmap|*.bmp";
            if (dlogBitmap.ShowDialog() == DialogResult.OK)
            {
                Image old = pictureBox1.Image;
                // The old image is disposed only after the new one is assigned, so the picture box
                // never paints a disposed image. Image.FromFile keeps the file open while the
                // image is alive.
                pictureBox1.Image = Image.FromFile(dlogBitmap.FileName);
                if (old != null) old.Dispose();
            }


        }

        private void button1_Click(object sender, EventArgs e)
        {
            try
            {
                // Without a loaded image, the handler returns before clearing the status strip or
                // checking the connection.
                if (pictureBox1.Image == null) return;
                toolStripLastError.Text = "";
                if (acs500 == null) return;
                // The slot number comes from textBox9 as a byte (0–255); the "as Bitmap" cast
                // yields the bitmap loaded by button2_Click.
                if (acs500.SetLogo(pictureBox1.Image as Bitmap, Convert.ToByte(textBox9.Text), Convert.ToInt16(txtTimeOut.Text)))
                {
                    textBox9.BackColor = pictureBox1.BackColor = Color.Cyan;
                }
                else
                {
                    textBox9.BackColor = pictureBox1.BackColor = Color.Red;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Stop);
            }

        }

        private void label15_Click(object sender, EventArgs e)
        {

        }

        private void button3_Click(object sender, EventArgs e)
        {
            try
            {
                toolStripLastError.Text = "";
                if (acs500 == null) return;
                // Asks the device to display the logo stored under the slot number in textBox10.
                if (acs500.ShowLogo(Convert.ToByte(textBox10.Text), Convert.ToInt16(txtTimeOut.Text)))
                {
                    textBox10.BackColor = Color.Cyan;
                }
                else
                {
                    textBox10.BackColor = Color.Red;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Stop);
            }
        }

        private void button4_Click(object sender, EventArgs e)
        {
            try
            {
                toolStripLastError.Text = "";
                if (acs500 == null) return;
                TimeSpan timeBegin = new TimeSpan();
                TimeSpan timeEnd = new TimeSpan();
                // Expects "HH:mm-HH:mm"; for example "08:30-17:45" gives a begin of 8h30m and an
                // end of 17h45m. A missing part throws IndexOutOfRangeException, and a number
                // above 255 makes Convert.ToByte throw; both end in the MessageBox below.
                string[] timeValues = maskedTextBox1.Text.Split("-".ToCharArray());
                string[] timeText = timeValues[0].Split(":".ToCharArray());
                timeBegin = new TimeSpan(Convert.ToByte(timeText[0]), Convert.ToByte(timeText[1]), 0);
                timeText = timeValues[1].Split(":".ToCharArray());
                timeEnd= new TimeSpan(Convert.ToByte(timeText[0]), Convert.ToByte(timeText[1]), 0);
                // textBox15 is read as a byte and then as a bool, so "0" means false and any other
                // value from 1 to 255 means true. The other four byte fields are passed unchanged.
                if (acs500.AddTable(Convert.ToByte(textBox13.Text), timeBegin, timeEnd, Convert.ToByte(textBox12.Text), Convert.ToByte(textBox16.Text), Convert.ToByte(textBox11.Text), Convert.ToBoolean(Convert.ToByte(textBox15.Text)), Convert.ToInt16(txtTimeOut.Text)))
                {
                    maskedTextBox1.BackColor = textBox12.BackColor = textBox16.BackColor = textBox11.BackColor = textBox15.BackColor = textBox13.BackColor = Color.Cyan;
                }
                else
                {
                    maskedTextBox1.BackColor = textBox12.BackColor = textBox16.BackColor = textBox11.BackColor = textBox15.BackColor = textBox13.BackColor = Color.Red;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Stop);
            }
        }

        /// <summary>
        /// This handler catches its own exceptions, so when the black-list loop runs it, a failure
        /// shows a modal MessageBox instead of reaching DoTask's catch, and the loop keeps going.
        /// </summary>
        private void btnBlackListAdd_Click(object sender, EventArgs e)
        {
            try
            {
                toolStripLastError.Text = "";
                if (acs500 == null) return;
                if (acs500.AddBlackList(textBox17.Text, Convert.ToInt16(txtTimeOut.Text)))
                {
                    textBox17.BackColor = Color.Cyan;
                }
                else
                {
                    textBox17.BackColor = Color.Red;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Stop);
            }
        }

        private void btnBlackListRemove_Click(object sender, EventArgs e)
        {
            try
            {
                toolStripLastError.Text = "";
                if (acs500 == null) return;
                if (acs500.RemoveBlackList(textBox14.Text, Convert.ToInt16(txtTimeOut.Text)))
                {
                    textBox14.BackColor = Color.Cyan;
                }
                else
                {
                    textBox14.BackColor = Color.Red;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Stop);
            }
        }

        private void button5_Click(object sender, EventArgs e)
        {
            try
            {
                toolStripLastError.Text = "";
                if (acs500 == null) return;
                int count = 0;
                // The count arrives through ref; on failure the box shows "ERROR" instead of a
                // number.
                if (acs500.GetBlackListCount(ref count, Convert.ToInt16(txtTimeOut.Text)))
                {
                    textBox18.BackColor = Color.Cyan;
                    textBox18.Text = count.ToString();
                }
                else
                {
                    textBox18.Text = "ERROR";
                    textBox18.BackColor = Color.Red;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Stop);
            }
        }

        /// <summary>
        /// Toggles the black-list-add loop with the same Tag and colour pattern as the other loop
        /// buttons; DoTask checks button6.Tag on each pass.
        /// </summary>
        private void button6_Click(object sender, EventArgs e)
        {
            if (button6.Tag != null)
            {
                button6.BackColor = SystemColors.Control;
                button6.Tag = null;
            }
            else
            {
                if (!IsRunning)
                {
                    button6.Tag = true;
                    button6.BackColor = Color.Red;
                    System.Threading.ThreadPool.QueueUserWorkItem(DoTask);
                }
                else
                {
                    button6.Tag = true;
                    button6.BackColor = Color.Red;
                }
            }
        }

        private void btnWhiteListAdd_Click(object sender, EventArgs e)
        {
            try
            {
                toolStripLastError.Text = "";
                if (acs500 == null) return;
                // Sends the card text together with a byte from textBox54; both boxes share one
                // colour, because the call gives one result.
                if (acs500.AddWhiteList(textBox20.Text, Convert.ToByte(textBox54.Text), Convert.ToInt16(txtTimeOut.Text)))
                {
                    textBox20.BackColor = Color.Cyan;
                    textBox54.BackColor = Color.Cyan;
                }
                else
                {
                    textBox54.BackColor = Color.Red;
                    textBox20.BackColor = Color.Red;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Stop);
            }
        }

        private void btnWhiteListRemove_Click(object sender, EventArgs e)
        {
            try
            {
                toolStripLastError.Text = "";
                if (acs500 == null) return;
                // Removes the card in textBox21; only that box is coloured.
                if (acs500.RemoveWhiteList(textBox21.Text, Convert.ToInt16(txtTimeOut.Text)))
                {
                    textBox21.BackColor = Color.Cyan;
                }
                else
                {
                    textBox21.BackColor = Color.Red;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Stop);
            }
        }

        private void btnWhiteListCount_Click(object sender, EventArgs e)
        {
            try
            {
                toolStripLastError.Text = "";
                if (acs500 == null) return;
                int count=0 ;
                // Same ref-count pattern as the black-list count, showing the number in textBox19.
                if (acs500.GetWhiteListCount( ref  count , Convert.ToInt16(txtTimeOut.Text)))
                {
                    textBox19.BackColor = Color.Cyan;
                    textBox19.Text = count.ToString();
                }
                else
                {
                    textBox19.Text = "ERROR" ;
                    textBox19.BackColor = Color.Red;
                }
             }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Stop);
            }

        }
    }
}
