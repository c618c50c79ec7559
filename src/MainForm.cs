/*
 * Hosts the firmware-update window. The user picks a network interface and a firmware file, then
 * starts an update on the detected devices, while an IUpdateManager does the detection and
 * updating. The manager calls back into AppendDevice, StatusChanged and UpdateFinished, possibly
 * from other threads; these marshal to the UI thread, fill the device list keyed by the MAC
 * address in each item's Tag, and record each device's last status in a dictionary that the blink
 * timer reads to flash Updating rows. Three timers drive the flow: a blink timer while updating, a
 * wait timer that re-enables Refresh a few seconds after a normal detection starts, and a one-shot
 * timer that re-runs detection 40 seconds after an update finishes. Button states follow the
 * manager's CanUpdate and IsUpdating answers, and the device list sorts through a custom comparer
 * whose column and direction are shown as a header arrow via Win32 messages.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DZRUpdater
{
    public class MainForm : Form, IForm
    {
        /// <summary>
        /// Header item format flags: HDI_FORMAT in mask makes the header control read or write only
        /// fmt, and the two sort flags in fmt draw the up or down arrow.
        /// </summary>
        private const int HDI_FORMAT = 0x0004;
        private const int HDF_SORTUP = 0x0400;
        private const int HDF_SORTDOWN = 0x0200;
      
        /// <summary>
        /// LVM_GETHEADER returns the list view's header control handle; HDM_GETITEM and HDM_SETITEM
        /// then read and write one column's HDITEM through that handle.
        /// </summary>
        private const int LVM_GETHEADER = 0x101F;
        private const int HDM_GETITEM = 0x120B;
        private const int HDM_SETITEM = 0x120C;
     
        /// <summary>
        /// Set by the constructor and used by nearly every handler; file validation, detection and
        /// updating all go through it.
        /// </summary>
        private IUpdateManager m_updateManager;
        /// <summary>
        /// Runs only between a StartUpdate that leaves the manager updating and the following
        /// UpdateFinished.
        /// </summary>
        private System.Windows.Forms.Timer m_blinkTimer = new System.Windows.Forms.Timer();

        private const int BlinkInterval = 500;
        private const string FirmFileFilter = "Firmware file (*.bin)|*.bin";
        /// <summary>
        /// Delay in ms from the end of an update to an automatic re-detection; it acts as a
        /// one-shot because its tick handler stops it.
        /// </summary>
        private const int DetectDeviceTime = 40000;
        /// <summary>
        /// Time in ms that Refresh stays disabled after StartRefresh.
        /// </summary>
        private const int DetectWaitTime = 5000;
        private const string MsgStartUpdate = "Start update?";
        private const string MsgClosingForm = "Firmware update in progress. Do not turn the power off during updating.";
        private const string MsgInvalidFile = "Invalid file type. Please select a valid file.";
        private const string MsgFinishUpdate = "Firmware update successful. Rebooting the device to complete update.";
        private const string MsgFinishUpdateError = "The Update has not been completed successfully.\nCheck the connection status, and then perform the update again.";
        private const string TitleStartUpdate = "Update";
        private const string TitleInvalidFile = "File Error";
        /// <summary>
        /// Index of the Status sub-item: items are built as ID, Model, Label, Version, IP Address,
        /// Status, so 5 is the last column, and clicks on it are not used for sorting.
        /// </summary>
        private const int ColumnStatus = 5;
        private const string MsgRecoveryUpdate = "Switched to Firmware Recovery mode.\nThis mode is for recovery use only.\nChange the IP address of the computer to 192.168.0.***.\nFor more information, please refer to the User Guide.";

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ListView m_listViewFileInfo;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.Button m_buttonFileSelect;
        private System.Windows.Forms.TextBox m_textBoxPath;
        private System.Windows.Forms.ListView m_listViewDeviceInfo;
        private System.Windows.Forms.ColumnHeader columnHeader3;
        private System.Windows.Forms.ColumnHeader columnHeader4;
        private System.Windows.Forms.ColumnHeader columnHeader5;
        private System.Windows.Forms.ColumnHeader columnHeader6;
        private System.Windows.Forms.ColumnHeader columnHeader7;
        private System.Windows.Forms.Button m_buttonUpdate;
        private System.Windows.Forms.Button m_buttonClose;
        private System.Windows.Forms.Button m_buttonRefresh;
        private System.Windows.Forms.Button m_buttonNetwork;
        private System.Windows.Forms.ColumnHeader columnHeader8;
        private System.Windows.Forms.CheckBox m_checkBoxRecoveryUpdate;
        private System.Windows.Forms.Label m_labelDeviceCount;

        /// <summary>
        /// Passed back into the network dialog so it reopens with the last confirmed choice; it
        /// stays empty until a dialog is confirmed.
        /// </summary>
        private string m_selectedNICName = "";
        /// <summary>
        /// Flipped on each blink tick; true shows the status text and false blanks it.
        /// </summary>
        private bool m_blinkOn = true;
        /// <summary>
        /// Maps a MAC address to the last status from StatusChanged; it is cleared at each update
        /// start, so entries left at Updating by an earlier run do not blink.
        /// </summary>
        private Dictionary<string, DeviceInfo.DeviceStatus> m_devStatusDic = new Dictionary<string, DeviceInfo.DeviceStatus>();
        private System.Windows.Forms.Timer m_detectDevTimer = new System.Windows.Forms.Timer();
        private System.Windows.Forms.Timer m_detectWaitTimer = new System.Windows.Forms.Timer();

        /// <summary>
        /// SendMessage overload whose lParam is marshalled as a reference to an HDITEM, so the
        /// header control reads or fills the struct in place.
        /// </summary>
        [DllImport("User32.dll", EntryPoint = "SendMessage")]
        private static extern IntPtr SendMessageEx(IntPtr handle, int msg, IntPtr wParam, ref HDITEM lParam);

        /// <summary>
        /// The timers are configured here but not started. The sorter defaults to column 1
        /// ascending, and the header arrow is set to match; reading Handle creates the list view
        /// window if needed, so the messages have a target.
        /// </summary>
        public MainForm(IUpdateManager manager)
        {
            m_updateManager = manager;
            InitializeComponent();
            m_blinkTimer.Interval = BlinkInterval;
            m_blinkTimer.Tick += BlinkTimer_Tick;
            m_detectDevTimer.Interval = DetectDeviceTime;
            m_detectDevTimer.Tick += DetectDevTimer_Tick;
            m_detectWaitTimer.Interval = DetectWaitTime;
            m_detectWaitTimer.Tick += DetectWaitTimer_Tick;

            CustomItemSorter sorter = new CustomItemSorter();
            m_listViewDeviceInfo.ListViewItemSorter = sorter;
            SetSortMark(m_listViewDeviceInfo.Handle, sorter.Column, sorter.Ascending);
        }

        /// <summary>
        /// With a 500 ms interval, an Updating status shows for 500 ms and is blank for 500 ms.
        /// Only rows whose MAC maps to Updating in m_devStatusDic are rewritten; other rows keep
        /// the text StatusChanged gave them.
        /// </summary>
        private void BlinkTimer_Tick(object sender, EventArgs e)
        {
            m_blinkOn = !m_blinkOn;

            for (int i = 0; i < m_listViewDeviceInfo.Items.Count; i++)
            {
                ListViewItem item = m_listViewDeviceInfo.Items[i];
                string macAddress = item.Tag as string;

                if (m_devStatusDic.ContainsKey(macAddress))
                {
                    if (m_devStatusDic[macAddress] == DeviceInfo.DeviceStatus.Updating)
                    {
                        // StatusChanged overwrites this cell with the real text once the status
                        // moves on.
                        item.SubItems[ColumnStatus].Text = m_blinkOn ? DeviceInfo.ToString(DeviceInfo.DeviceStatus.Updating) : "";
                    }
                }
            }
        }

        /// <summary>
        /// Stopping first keeps the 40 s timer from repeating. Detection then runs in whichever
        /// mode the recovery checkbox selects at that moment.
        /// </summary>
        private void DetectDevTimer_Tick(object sender, EventArgs e)
        {
            m_detectDevTimer.Stop();
            if(m_checkBoxRecoveryUpdate.Checked == true)
            {
                StartRecoveryRefresh();
                return;
            }

            StartRefresh();
        }

        /// <summary>
        /// Ends the 5 s lockout on Refresh but leaves the button disabled if an update has started
        /// in the meantime, since the update handlers control it then.
        /// </summary>
        private void DetectWaitTimer_Tick(object sender, EventArgs e)
        {
            m_detectWaitTimer.Stop();
            if (m_updateManager.IsUpdating() == false)
            {
                m_buttonRefresh.Enabled = true;
            }
        }

        /// <summary>
        /// The dialog starts from the folder and name of the current path, if one is set. If the
        /// manager rejects the chosen file, an error box is shown and the previous path, file list
        /// and Update state are kept. An accepted file refreshes the path box, the Update button
        /// and the model/version list from the manager.
        /// </summary>
        private void ButtonFileSelect_Click(object sender, EventArgs e)
        {
            OpenFileDialog diag = new OpenFileDialog();
            diag.Filter = FirmFileFilter;

            // The path box is read-only and set only from an accepted file, so a non-empty value
            // is a previously accepted path.
            if (m_textBoxPath.Text != "")
            {
                FileInfo fileInfo = new FileInfo(m_textBoxPath.Text);
                diag.InitialDirectory = fileInfo.DirectoryName;
                diag.FileName = fileInfo.Name;
            }

            if (diag.ShowDialog() != DialogResult.OK)
            {
                return;
            }

            if (m_updateManager.SetFilePath(diag.FileName) == false)
            {
                MessageBox.Show(MsgInvalidFile, TitleInvalidFile, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            m_textBoxPath.Text = diag.FileName;
            m_buttonUpdate.Enabled = m_updateManager.CanUpdate();

            // The list is rebuilt, one row per model and version pair the manager reports for the
            // new file.
            m_listViewFileInfo.Items.Clear();
            foreach (KeyValuePair<string, string> modelVersion in m_updateManager.GetModelVersion())
            {
                ListViewItem item = new ListViewItem();
                item.Text = modelVersion.Key;
                item.SubItems.Add(modelVersion.Value);
                m_listViewFileInfo.Items.Add(item);
            }
        }

        /// <summary>
        /// Uses the same mode switch as DetectDevTimer_Tick.
        /// </summary>
        private void ButtonRefresh_Click(object sender, EventArgs e)
        {
            if(m_checkBoxRecoveryUpdate.Checked == true)
            {
                StartRecoveryRefresh();
                return;
            }

            StartRefresh();
        }

        /// <summary>
        /// Normal detection: cancels any pending post-update re-detection, starts the 5 s lockout,
        /// clears old results and asks the manager to detect, with results arriving through
        /// AppendDevice. Refresh stays disabled until DetectWaitTimer_Tick.
        /// </summary>
        private void StartRefresh()
        {
            m_detectDevTimer.Stop();
            m_detectWaitTimer.Start();
            m_listViewDeviceInfo.Items.Clear();
            m_labelDeviceCount.Text = "";
            m_updateManager.StartDetectDevice();
            m_buttonRefresh.Enabled = false;
        }

        /// <summary>
        /// Recovery detection clears the list and starts detection, but unlike StartRefresh it
        /// leaves the timers and the Refresh button alone.
        /// </summary>
        private void StartRecoveryRefresh()
        {
            m_listViewDeviceInfo.Items.Clear();
            m_labelDeviceCount.Text = "";
            m_updateManager.StartDetectRecoveryDevice();
        }

        /// <summary>
        /// Cancelling the dialog changes nothing. On OK, the chosen interface goes to the manager,
        /// Update is re-evaluated and detection restarts in the current mode.
        /// </summary>
        private void ButtonNetwork_Click(object sender, EventArgs e)
        {
            NetworkDialog diag = new NetworkDialog();
            diag.SelectedNICName = m_selectedNICName;

            if (diag.ShowDialog() != DialogResult.OK)
            {
                diag.Dispose();
                return;
            }
            m_selectedNICName = diag.SelectedNICName;
            diag.Dispose();

            m_buttonRefresh.Enabled = true;
            m_updateManager.SetNetworkInterfaceName(m_selectedNICName);
            m_buttonUpdate.Enabled = m_updateManager.CanUpdate();

            if (m_checkBoxRecoveryUpdate.Checked == true)
            {
                StartRecoveryRefresh();
                return;
            }

            StartRefresh();
        }

        /// <summary>
        /// Does nothing when the device list is empty or the user does not answer Yes; No is the
        /// default button. The checkbox value passed to StartUpdate selects recovery mode. Controls
        /// are locked only if the manager then reports that it is updating; otherwise the form
        /// stays as it was.
        /// </summary>
        private void ButtonUpdate_Click(object sender, EventArgs e)
        {
            if (m_listViewDeviceInfo.Items.Count == 0)
            {
                return;
            }

            if (MessageBox.Show(MsgStartUpdate, TitleStartUpdate, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2)
                != DialogResult.Yes)
            {
                return;
            }
            // Cleared before StartUpdate, so status callbacks from this run start from an empty
            // map.
            m_devStatusDic.Clear();


            m_updateManager.StartUpdate(m_checkBoxRecoveryUpdate.Checked);
            if(m_updateManager.IsUpdating() == true)
            {
                m_buttonUpdate.Enabled = false;
                m_blinkTimer.Start();
                m_buttonRefresh.Enabled = false;
                m_buttonNetwork.Enabled = false;
                m_buttonFileSelect.Enabled = false;
                m_checkBoxRecoveryUpdate.Enabled = false;
            }

        }

        private void ButtonClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Runs when the form first appears and asks for the interface before anything else; if
        /// this is cancelled, Refresh stays disabled until the Network button is used. On OK,
        /// normal detection starts directly, without the Refresh lockout timer.
        /// </summary>
        private void MainForm_Shown(object sender, EventArgs e)
        {
            NetworkDialog diag = new NetworkDialog();

            if (diag.ShowDialog() != DialogResult.OK)
            {
                diag.Dispose();
                return;
            }
            m_selectedNICName = diag.SelectedNICName;
            diag.Dispose();

            m_buttonRefresh.Enabled = true;
            m_updateManager.SetNetworkInterfaceName(m_selectedNICName);
            m_buttonUpdate.Enabled = m_updateManager.CanUpdate();

            m_listViewDeviceInfo.Items.Clear();
            m_labelDeviceCount.Text = "";
            m_updateManager.StartDetectDevice();
        }

        /// <summary>
        /// Cancels every close request while the manager reports an update in progress, after
        /// warning the user not to cut power.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (m_updateManager.IsUpdating())
            {
                MessageBox.Show(MsgClosingForm);
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Lets AppendDevice and StatusChanged re-enter themselves on the UI thread.
        /// </summary>
        delegate void DeviceInfoDelegate(DeviceInfo info);
        /// <summary>
        /// Called by the manager, possibly on a worker thread; Invoke runs the same method
        /// synchronously on the UI thread while the caller waits. Sub-items must stay in column
        /// order because ColumnStatus and the sorter index them. Status starts empty, and the MAC
        /// in Tag is the key that StatusChanged and the blink timer match on. After the third
        /// device, for example, the count label reads "(3)".
        /// </summary>
        public void AppendDevice(DeviceInfo info)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new DeviceInfoDelegate(AppendDevice), info);
                return;
            }

            ListViewItem item = new ListViewItem();
            item.Text = info.ID;
            item.SubItems.Add(info.ModelName);
            item.SubItems.Add(info.Label);
            item.SubItems.Add(info.FirmVer);
            item.SubItems.Add(info.IPAddress);
            item.SubItems.Add("");
            item.Tag = info.MacAddress;
            m_listViewDeviceInfo.Items.Add(item);

            if(m_listViewDeviceInfo.Items.Count == 0)
            {
                m_labelDeviceCount.Text = "";
            }
            else
            {
                m_labelDeviceCount.Text = String.Format("({0})", m_listViewDeviceInfo.Items.Count);
            }
            // Re-evaluated after each added device.
            m_buttonUpdate.Enabled = m_updateManager.CanUpdate();
        }

        /// <summary>
        /// Sets the Status cell of the first row whose Tag equals the MAC. The status is recorded
        /// in m_devStatusDic even when no row matches, and an Updating status is then flashed by
        /// BlinkTimer_Tick.
        /// </summary>
        public void StatusChanged(DeviceInfo info)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new DeviceInfoDelegate(StatusChanged), info);
                return;
            }

            for (int i = 0; i < m_listViewDeviceInfo.Items.Count; i++)
            {
                ListViewItem item = m_listViewDeviceInfo.Items[i];
                if ((item.Tag as string) == info.MacAddress)
                {
                    item.SubItems[ColumnStatus].Text = DeviceInfo.ToString(info.Status);
                    break;
                }
            }

            if(m_devStatusDic.ContainsKey(info.MacAddress))
            {
                m_devStatusDic[info.MacAddress] = info.Status;
            }
            else
            {
                m_devStatusDic.Add(info.MacAddress, info.Status);
            }
        }

        delegate void NotifyDelegate();

        /// <summary>
        /// Called by the manager when the update run ends. Stops blinking, unlocks the controls and
        /// schedules one re-detection 40 s later.
        /// </summary>
        public void UpdateFinished()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new NotifyDelegate(UpdateFinished));
                return;
            }

            m_blinkTimer.Stop();
            m_buttonUpdate.Enabled = m_updateManager.CanUpdate();
            m_buttonRefresh.Enabled = true;
            m_buttonNetwork.Enabled = true;
            m_buttonFileSelect.Enabled = true;
            m_checkBoxRecoveryUpdate.Enabled = true;

            // Stop followed by Start restarts the interval, so re-detection fires a full 40 s
            // after this call even if the timer was already running.
            m_detectDevTimer.Stop();
            m_detectDevTimer.Start();

            // The error message takes precedence; with no error and no rebooted device, no message
            // is shown.
            bool isRebooted = m_updateManager.HasRebootDevice();

            if (m_updateManager.HasError() == true)
            {
                // エラーの場合
                MessageBox.Show(MsgFinishUpdateError);
            }
            else if (isRebooted == true)
            {
                // 通常の終了時
                MessageBox.Show(MsgFinishUpdate);
            }
        }

        /// <summary>
        /// Clears both sort flags on column col of the given list view. It reads the current fmt
        /// first so the column's other format bits are kept. The first SendMessageEx only fetches
        /// the header handle, and the struct's contents play no part in it.
        /// </summary>
        private static void ClearSortMark(IntPtr handle, int col)
        {
            var item = new HDITEM();
            var header = SendMessageEx(handle, LVM_GETHEADER, IntPtr.Zero, ref item);
            var hcol = new IntPtr(col);
            item.mask = HDI_FORMAT;
            SendMessageEx(header, HDM_GETITEM, hcol, ref item);
            item.fmt &= ~(HDF_SORTUP | HDF_SORTDOWN);
            SendMessageEx(header, HDM_SETITEM, hcol, ref item);
        }

        /// <summary>
        /// Uses the same read-modify-write as ClearSortMark but leaves exactly one arrow flag set;
        /// for example, asc true sets HDF_SORTUP and clears HDF_SORTDOWN.
        /// </summary>
        private static void SetSortMark(IntPtr handle, int col, bool asc)
        {
            var item = new HDITEM();
            var header = SendMessageEx(handle, LVM_GETHEADER, IntPtr.Zero, ref item);
            var hcol = new IntPtr(col);
            item.mask = HDI_FORMAT;
            SendMessageEx(header, HDM_GETITEM, hcol, ref item);
            if (asc)
            {
                item.fmt &= ~HDF_SORTDOWN;
                item.fmt |= HDF_SORTUP;
            }
            else
            {
                item.fmt &= ~HDF_SORTUP;
                item.fmt |= HDF_SORTDOWN;
            }
            SendMessageEx(header, HDM_SETITEM, hcol, ref item);
        }
      
        /// <summary>
        /// Managed mirror of the Win32 HDITEM structure; field order and types follow the native
        /// layout because the struct is passed by reference to SendMessage.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct HDITEM
        {
            public int mask;
            public int cxy;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pszText;
            public IntPtr hbm;
            public int cchTextMax;
            public int fmt;
            public int lParam;
            public int iImage;
            public int iOrder;
        }

        /// <summary>
        /// Comparer used as ListViewItemSorter. Its column and direction are fixed at construction,
        /// so each header click installs a new instance, and assigning ListViewItemSorter re-sorts
        /// the list.
        /// </summary>
        class CustomItemSorter : System.Collections.IComparer
        {
            /// <summary>
            /// These defaults match the arrow the constructor draws: column 1, ascending.
            /// </summary>
            private int m_column = 1;
            private bool m_ascending = true;

            public int Column
            {
                get { return m_column; }
            }

            public bool Ascending
            {
                get { return m_ascending; }
            }

            public CustomItemSorter()
            {
            }

            public CustomItemSorter(int col, bool ascending)
            {
                this.m_column = col;
                this.m_ascending = ascending;
            }

            /// <summary>
            /// Reads both items' text at m_column and compares it by column. Descending order
            /// negates the result, so ties (0) stay ties.
            /// </summary>
            public int Compare(object x, object y)
            {
                string sx = ((ListViewItem)x).SubItems[m_column].Text;
                string sy = ((ListViewItem)y).SubItems[m_column].Text;

                int result = 0;

                switch (m_column)
                {
                    // Unit IDs are parsed as hex, so "0A" (10) sorts after "9" (9). If either ID
                    // fails to parse, the catch leaves result at 0 and the model column decides.
                    case 0:
                        // ID
                        try
                        {
                            int valx = Convert.ToInt32(sx, 16);
                            int valy = Convert.ToInt32(sy, 16);
                            result = valx - valy;
                        }
                        catch { }

                        // Also reached when the two IDs are equal.
                        if (result == 0)
                        {
                            string x2 = ((ListViewItem)x).SubItems[1].Text;
                            string y2 = ((ListViewItem)y).SubItems[1].Text;
                            result = string.Compare(x2, y2);
                        }
                        break;

                    // Ties on model are broken by the hex Unit ID; an unparsable ID leaves the
                    // pair equal.
                    case 1:
                        // Model
                        result = string.Compare(sx, sy);

                        if (result == 0)
                        {
                            string x2 = ((ListViewItem)x).SubItems[0].Text;
                            string y2 = ((ListViewItem)y).SubItems[0].Text;
                            try
                            {
                                int valx = Convert.ToInt32(x2, 16);
                                int valy = Convert.ToInt32(y2, 16);
                                result = valx - valy;
                            }
                            catch { }
                        }
                        break;

                    case 4:
                        // IP Address
                        result = CompareIPAddress(sx, sy);
                        break;

                    // Label, Version and any other column use a plain string.Compare.
                    default:
                        result = string.Compare(sx, sy);
                        break;
                }
                
                if (m_ascending == false)
                {
                    return result * -1;
                }

                return result;
            }

            private int CompareIPAddress(string x, string y)
            {
                IPAddress ipx;
                IPAddress.TryParse(x, out ipx);
                IPAddress ipy;
                IPAddress.TryParse(y, out ipy);

                int result = 0;
                int len;
                byte[] addrx = ipx.GetAddressBytes();
                byte[] addry = ipy.GetAddressBytes();
                len = Math.Min(addrx.Length, addry.Length);
                for (int i = 0; i < len; i++)
                {
                    result = addrx[i] - addry[i];
                    if (result != 0)
                    {
                        break;
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Clicks on Status or later columns are ignored. Clicking the current sort column flips
        /// the direction. Clicking another column keeps the direction and moves the arrow: from
        /// Model ascending, clicking Model gives Model descending, and then clicking IP Address
        /// gives IP Address descending.
        /// </summary>
        private void ListViewDeviceInfo_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            if(e.Column >= ColumnStatus)
            {
                return;
            }

            // The constructor installs a sorter, so this branch runs only when ListViewItemSorter
            // is null; it then sorts ascending without drawing an arrow.
            var sorter = m_listViewDeviceInfo.ListViewItemSorter;
            if (sorter == null)
            {
                // ソーターが無かったら作成して勝手にソートしてくれる
                m_listViewDeviceInfo.ListViewItemSorter = new CustomItemSorter(e.Column, true);
                return;
            }

            var currentSorter = sorter as CustomItemSorter;
            var col = currentSorter.Column;
            var asc = currentSorter.Ascending;

            if (col == e.Column)
            {
                // 列が同じだったら昇順、降順を反転してソート
                m_listViewDeviceInfo.ListViewItemSorter = new CustomItemSorter(col, !asc);
                SetSortMark(m_listViewDeviceInfo.Handle, e.Column, !asc);
                return;
            }

            // 列が違っていたらクリックされた列を指定して再ソートしてください
            m_listViewDeviceInfo.ListViewItemSorter = new CustomItemSorter(e.Column, asc);
            ClearSortMark(m_listViewDeviceInfo.Handle, col);
            SetSortMark(m_listViewDeviceInfo.Handle, e.Column, asc);
        }

        /// <summary>
        /// Runs on every toggle. Checking shows the recovery instructions and starts a recovery
        /// detection; unchecking returns to normal detection with the Refresh lockout.
        /// </summary>
        private void CheckBox_recoveryUpdate_CheckedChanged(object sender, EventArgs e)
        {
            if (m_checkBoxRecoveryUpdate.Checked == true)
            {
                String caption = "Firmware Recovery";
                MessageBox.Show(MsgRecoveryUpdate, caption);
                StartRecoveryRefresh();
            }
            else
            {
                StartRefresh();
            }
        }

        /// <summary>
        /// Designer dispose pattern: releases the components container when disposing, then the
        /// form itself.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. Update and Refresh start disabled, the path box is read-only, and the
        /// device columns are ordered Unit ID, Model, Label, Version, IP Address, Status, which
        /// ColumnStatus and the sorter's column indexes rely on.
        /// </summary>
        private void InitializeComponent()
        {
            System.Windows.Forms.GroupBox groupBox1;
            System.Windows.Forms.Label label2;
            System.Windows.Forms.Label label1;
            System.Windows.Forms.Label label3;
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.m_listViewFileInfo = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.m_buttonFileSelect = new System.Windows.Forms.Button();
            this.m_textBoxPath = new System.Windows.Forms.TextBox();
            this.m_listViewDeviceInfo = new System.Windows.Forms.ListView();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader5 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader6 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader8 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader7 = new System.Windows.Forms.ColumnHeader();
            this.m_buttonUpdate = new System.Windows.Forms.Button();
            this.m_buttonClose = new System.Windows.Forms.Button();
            this.m_buttonRefresh = new System.Windows.Forms.Button();
            this.m_buttonNetwork = new System.Windows.Forms.Button();
            this.m_checkBoxRecoveryUpdate = new System.Windows.Forms.CheckBox();
            this.m_labelDeviceCount = new System.Windows.Forms.Label();
            groupBox1 = new System.Windows.Forms.GroupBox();
            label2 = new System.Windows.Forms.Label();
            label1 = new System.Windows.Forms.Label();
            label3 = new System.Windows.Forms.Label();
            groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            groupBox1.Controls.Add(this.m_listViewFileInfo);
            groupBox1.Controls.Add(label2);
            groupBox1.Controls.Add(this.m_buttonFileSelect);
            groupBox1.Controls.Add(this.m_textBoxPath);
            groupBox1.Controls.Add(label1);
            groupBox1.Location = new System.Drawing.Point(12, 12);
            groupBox1.Name = "groupBox1";
            groupBox1.Size = new System.Drawing.Size(660, 182);
            groupBox1.TabIndex = 0;
            groupBox1.TabStop = false;
            groupBox1.Text = "Firmware File";
            // 
            // m_listViewFileInfo
            // 
            this.m_listViewFileInfo.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.m_listViewFileInfo.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2});
            this.m_listViewFileInfo.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.m_listViewFileInfo.Location = new System.Drawing.Point(65, 45);
            this.m_listViewFileInfo.Name = "m_listViewFileInfo";
            this.m_listViewFileInfo.Size = new System.Drawing.Size(558, 131);
            this.m_listViewFileInfo.TabIndex = 4;
            this.m_listViewFileInfo.UseCompatibleStateImageBehavior = false;
            this.m_listViewFileInfo.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Model";
            this.columnHeader1.Width = 100;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Version";
            this.columnHeader2.Width = 100;
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new System.Drawing.Point(6, 45);
            label2.Name = "label2";
            label2.Size = new System.Drawing.Size(47, 12);
            label2.TabIndex = 3;
            label2.Text = "File Info";
            // 
            // m_buttonFileSelect
            // 
            this.m_buttonFileSelect.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.m_buttonFileSelect.Location = new System.Drawing.Point(629, 18);
            this.m_buttonFileSelect.Name = "m_buttonFileSelect";
            this.m_buttonFileSelect.Size = new System.Drawing.Size(25, 23);
            this.m_buttonFileSelect.TabIndex = 2;
            this.m_buttonFileSelect.Text = "...";
            this.m_buttonFileSelect.UseVisualStyleBackColor = true;
            this.m_buttonFileSelect.Click += new System.EventHandler(this.ButtonFileSelect_Click);
            // 
            // m_textBoxPath
            // 
            this.m_textBoxPath.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.m_textBoxPath.Location = new System.Drawing.Point(65, 20);
            this.m_textBoxPath.Name = "m_textBoxPath";
            this.m_textBoxPath.ReadOnly = true;
            this.m_textBoxPath.Size = new System.Drawing.Size(558, 19);
            this.m_textBoxPath.TabIndex = 1;
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(6, 23);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(28, 12);
            label1.TabIndex = 0;
            label1.Text = "Path";
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new System.Drawing.Point(12, 207);
            label3.Name = "label3";
            label3.Size = new System.Drawing.Size(96, 12);
            label3.TabIndex = 1;
            label3.Text = "Detected Devices";
            // 
            // m_listViewDeviceInfo
            // 
            this.m_listViewDeviceInfo.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.m_listViewDeviceInfo.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader3,
            this.columnHeader4,
            this.columnHeader5,
            this.columnHeader6,
            this.columnHeader8,
            this.columnHeader7});
            this.m_listViewDeviceInfo.Location = new System.Drawing.Point(12, 225);
            this.m_listViewDeviceInfo.Name = "m_listViewDeviceInfo";
            this.m_listViewDeviceInfo.Size = new System.Drawing.Size(660, 195);
            this.m_listViewDeviceInfo.Sorting = System.Windows.Forms.SortOrder.Ascending;
            this.m_listViewDeviceInfo.TabIndex = 2;
            this.m_listViewDeviceInfo.UseCompatibleStateImageBehavior = false;
            this.m_listViewDeviceInfo.View = System.Windows.Forms.View.Details;
            this.m_listViewDeviceInfo.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.ListViewDeviceInfo_ColumnClick);
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "Unit ID";
            // 
            // columnHeader4
            // 
            this.columnHeader4.Text = "Model";
            this.columnHeader4.Width = 100;
            // 
            // columnHeader5
            // 
            this.columnHeader5.Text = "Label";
            this.columnHeader5.Width = 100;
            // 
            // columnHeader6
            // 
            this.columnHeader6.Text = "Version";
            this.columnHeader6.Width = 100;
            // 
            // columnHeader8
            // 
            this.columnHeader8.Text = "IP Address";
            this.columnHeader8.Width = 120;
            // 
            // columnHeader7
            // 
            this.columnHeader7.Text = "Status";
            this.columnHeader7.Width = 150;
            // 
            // m_buttonUpdate
            // 
            this.m_buttonUpdate.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.m_buttonUpdate.Enabled = false;
            this.m_buttonUpdate.Location = new System.Drawing.Point(516, 426);
            this.m_buttonUpdate.Name = "m_buttonUpdate";
            this.m_buttonUpdate.Size = new System.Drawing.Size(75, 23);
            this.m_buttonUpdate.TabIndex = 3;
            this.m_buttonUpdate.Text = "Update";
            this.m_buttonUpdate.UseVisualStyleBackColor = true;
            this.m_buttonUpdate.Click += new System.EventHandler(this.ButtonUpdate_Click);
            // 
            // m_buttonClose
            // 
            this.m_buttonClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.m_buttonClose.Location = new System.Drawing.Point(597, 426);
            this.m_buttonClose.Name = "m_buttonClose";
            this.m_buttonClose.Size = new System.Drawing.Size(75, 23);
            this.m_buttonClose.TabIndex = 4;
            this.m_buttonClose.Text = "Close";
            this.m_buttonClose.UseVisualStyleBackColor = true;
            this.m_buttonClose.Click += new System.EventHandler(this.ButtonClose_Click);
            // 
            // m_buttonRefresh
            // 
            this.m_buttonRefresh.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.m_buttonRefresh.Enabled = false;
            this.m_buttonRefresh.Location = new System.Drawing.Point(597, 196);
            this.m_buttonRefresh.Name = "m_buttonRefresh";
            this.m_buttonRefresh.Size = new System.Drawing.Size(75, 23);
            this.m_buttonRefresh.TabIndex = 5;
            this.m_buttonRefresh.Text = "Refresh";
            this.m_buttonRefresh.UseVisualStyleBackColor = true;
            this.m_buttonRefresh.Click += new System.EventHandler(this.ButtonRefresh_Click);
            // 
            // m_buttonNetwork
            // 
            this.m_buttonNetwork.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.m_buttonNetwork.Location = new System.Drawing.Point(12, 426);
            this.m_buttonNetwork.Name = "m_buttonNetwork";
            this.m_buttonNetwork.Size = new System.Drawing.Size(75, 23);
            this.m_buttonNetwork.TabIndex = 6;
            this.m_buttonNetwork.Text = "Network";
            this.m_buttonNetwork.UseVisualStyleBackColor = true;
            this.m_buttonNetwork.Click += new System.EventHandler(this.ButtonNetwork_Click);
            // 
            // m_checkBoxRecoveryUpdate
            // 
            this.m_checkBoxRecoveryUpdate.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.m_checkBoxRecoveryUpdate.AutoSize = true;
            this.m_checkBoxRecoveryUpdate.Location = new System.Drawing.Point(355, 430);
            this.m_checkBoxRecoveryUpdate.Name = "m_checkBoxRecoveryUpdate";
            this.m_checkBoxRecoveryUpdate.Size = new System.Drawing.Size(123, 16);
            this.m_checkBoxRecoveryUpdate.TabIndex = 7;
            this.m_checkBoxRecoveryUpdate.Text = "Firmware Recovery";
            this.m_checkBoxRecoveryUpdate.UseVisualStyleBackColor = true;
            this.m_checkBoxRecoveryUpdate.CheckedChanged += new System.EventHandler(this.CheckBox_recoveryUpdate_CheckedChanged);
            // 
            // m_labelDeviceCount
            // 
            this.m_labelDeviceCount.AutoSize = true;
            this.m_labelDeviceCount.Location = new System.Drawing.Point(124, 207);
            this.m_labelDeviceCount.Name = "m_labelDeviceCount";
            this.m_labelDeviceCount.Size = new System.Drawing.Size(0, 12);
            this.m_labelDeviceCount.TabIndex = 8;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(684, 461);
            this.Controls.Add(this.m_labelDeviceCount);
            this.Controls.Add(this.m_checkBoxRecoveryUpdate);
            this.Controls.Add(this.m_buttonNetwork);
            this.Controls.Add(this.m_buttonRefresh);
            this.Controls.Add(this.m_buttonClose);
            this.Controls.Add(this.m_buttonUpdate);
            this.Controls.Add(this.m_listViewDeviceInfo);
            this.Controls.Add(label3);
            this.Controls.Add(groupBox1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(500, 350);
            this.Name = "MainForm";
            this.Text = "DZR Firmware Updater V1.10";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Shown += new System.EventHandler(this.MainForm_Shown);
            groupBox1.ResumeLayout(false);
            groupBox1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
