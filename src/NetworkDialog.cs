/*
 * Shows a fixed-size dialog listing every network adapter that has an IPv4 address, one row per
 * adapter with its name and the first IPv4 address found on it. The constructor fills the list
 * only after InitializeComponent has created it. Each row's Tag keeps the adapter name that
 * SelectedNICName reads and matches. OK and Cancel close the dialog through their DialogResult
 * values, so the selection can be read after it closes.
 */
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Forms;

namespace DZRUpdater
{
    /// <summary>
    /// Lets the user choose the network adapter the devices are detected on. Only adapters with an
    /// IPv4 address are listed.
    /// </summary>
    public class NetworkDialog : Form
    {
        private System.Windows.Forms.ListView m_listViewNIC;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.Button m_buttonOK;
        private System.Windows.Forms.Button m_buttonCancel;

        public NetworkDialog()
        {
            InitializeComponent();

            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (UnicastIPAddressInformation address in nic.GetIPProperties().UnicastAddresses)
                {
                    if (address.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        ListViewItem item = new ListViewItem(nic.Name);
                        item.SubItems.Add(address.Address.ToString());
                        item.Tag = nic.Name;
                        m_listViewNIC.Items.Add(item);
                        // Leaving at the first IPv4 address keeps an adapter with several
                        // addresses to one row.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// The chosen adapter's name, "" when none is chosen. Setting it selects that adapter when
        /// it is listed.
        /// </summary>
        public string SelectedNICName
        {
            get
            {
                if (m_listViewNIC.SelectedItems.Count == 0)
                {
                    return "";
                }
                return m_listViewNIC.SelectedItems[0].Tag as string;
            }
            set
            {
                foreach (ListViewItem item in m_listViewNIC.Items)
                {
                    // Every item is assigned, so an earlier choice is cleared. A name that no row
                    // has leaves nothing selected, and the getter then gives "".
                    item.Selected = (item.Tag as string) == value;
                }
            }
        }

        private void InitializeComponent()
        {
            this.m_listViewNIC = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.m_buttonOK = new System.Windows.Forms.Button();
            this.m_buttonCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // m_listViewNIC
            // 
            this.m_listViewNIC.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2});
            this.m_listViewNIC.FullRowSelect = true;
            this.m_listViewNIC.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.m_listViewNIC.HideSelection = false;
            this.m_listViewNIC.Location = new System.Drawing.Point(12, 12);
            this.m_listViewNIC.MultiSelect = false;
            this.m_listViewNIC.Name = "m_listViewNIC";
            this.m_listViewNIC.Size = new System.Drawing.Size(360, 150);
            this.m_listViewNIC.TabIndex = 0;
            this.m_listViewNIC.UseCompatibleStateImageBehavior = false;
            this.m_listViewNIC.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Network Adapter";
            this.columnHeader1.Width = 200;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "IP Address";
            this.columnHeader2.Width = 120;
            // 
            // m_buttonOK
            // 
            this.m_buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.m_buttonOK.Location = new System.Drawing.Point(216, 168);
            this.m_buttonOK.Name = "m_buttonOK";
            this.m_buttonOK.Size = new System.Drawing.Size(75, 23);
            this.m_buttonOK.TabIndex = 1;
            this.m_buttonOK.Text = "OK";
            this.m_buttonOK.UseVisualStyleBackColor = true;
            // 
            // m_buttonCancel
            // 
            this.m_buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.m_buttonCancel.Location = new System.Drawing.Point(297, 168);
            this.m_buttonCancel.Name = "m_buttonCancel";
            this.m_buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.m_buttonCancel.TabIndex = 2;
            this.m_buttonCancel.Text = "Cancel";
            this.m_buttonCancel.UseVisualStyleBackColor = true;
            // 
            // NetworkDialog
            // 
            this.AcceptButton = this.m_buttonOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.m_buttonCancel;
            this.ClientSize = new System.Drawing.Size(384, 203);
            this.Controls.Add(this.m_buttonCancel);
            this.Controls.Add(this.m_buttonOK);
            this.Controls.Add(this.m_listViewNIC);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "NetworkDialog";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Network";
            this.ResumeLayout(false);

        }
    }
}
