using System;
using System.Drawing;
using System.Windows.Forms;

namespace EdiCfg
{
    /// <summary>
    /// The message pane of FormCertKeysSelect: one line per message, newest at the bottom, in the
    /// colour of its kind (info black, warning orange, error red).
    /// </summary>
    public class UCMessageWindow : UserControl
    {
        private readonly ListView lvMessages;

        public UCMessageWindow()
        {
            lvMessages = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                HeaderStyle = ColumnHeaderStyle.None,
                FullRowSelect = true,
                BorderStyle = BorderStyle.None,
            };
            lvMessages.Columns.Add("", 60);
            lvMessages.Columns.Add("", -2);
            Controls.Add(lvMessages);
        }

        public void AddMessage(string msg, FormCertKeysException.ExceptionType msgType)
        {
            var item = new ListViewItem(DateTime.Now.ToString("HH:mm:ss"));
            item.SubItems.Add(msg);
            switch (msgType)
            {
                case FormCertKeysException.ExceptionType.warning: item.ForeColor = Color.DarkOrange; break;
                case FormCertKeysException.ExceptionType.error: item.ForeColor = Color.Red; break;
            }
            lvMessages.Items.Add(item);
            lvMessages.Columns[1].Width = -2;
            item.EnsureVisible();
        }
    }
}
