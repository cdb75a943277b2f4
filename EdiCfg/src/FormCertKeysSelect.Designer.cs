using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using Edi.Models.Xchg;

namespace EdiCfg
{
    partial class FormCertKeysSelect
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormCertKeysSelect));
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.lvLoadedCerts = new System.Windows.Forms.ListView();
            this.ucMsgWnd = new EdiCfg.UCMessageWindow();
            this.toolStrip1 = new System.Windows.Forms.ToolStrip();
            this.btUpload = new System.Windows.Forms.ToolStripButton();
            this.toolStripButton1 = new System.Windows.Forms.ToolStripSeparator();
            this.btCertInfo = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.mbtFile = new System.Windows.Forms.ToolStripMenuItem();
            this.mbtUpload = new System.Windows.Forms.ToolStripMenuItem();
            this.mbtCertInfo = new System.Windows.Forms.ToolStripMenuItem();
            this.edDir = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.cmbtUpload = new System.Windows.Forms.ToolStripMenuItem();
            this.cmbtCertInfo = new System.Windows.Forms.ToolStripMenuItem();
            this.btDir = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.toolStrip1.SuspendLayout();
            this.menuStrip1.SuspendLayout();
            this.contextMenuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // splitContainer1
            // 
            resources.ApplyResources(this.splitContainer1, "splitContainer1");
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            resources.ApplyResources(this.splitContainer1.Panel1, "splitContainer1.Panel1");
            this.splitContainer1.Panel1.Controls.Add(this.lvLoadedCerts);
            // 
            // splitContainer1.Panel2
            // 
            resources.ApplyResources(this.splitContainer1.Panel2, "splitContainer1.Panel2");
            this.splitContainer1.Panel2.Controls.Add(this.ucMsgWnd);
            // 
            // lvLoadedCerts
            // 
            resources.ApplyResources(this.lvLoadedCerts, "lvLoadedCerts");
            this.lvLoadedCerts.FullRowSelect = true;
            this.lvLoadedCerts.GridLines = true;
            this.lvLoadedCerts.HideSelection = false;
            this.lvLoadedCerts.Name = "lvLoadedCerts";
            this.lvLoadedCerts.UseCompatibleStateImageBehavior = false;
            this.lvLoadedCerts.View = System.Windows.Forms.View.Details;
            this.lvLoadedCerts.SelectedIndexChanged += new System.EventHandler(this.lvLoadedCerts_SelectedIndexChanged);
            this.lvLoadedCerts.KeyUp += new System.Windows.Forms.KeyEventHandler(this.lvLoadedCerts_KeyUp);
            this.lvLoadedCerts.MouseDown += new System.Windows.Forms.MouseEventHandler(this.lvLoadedCerts_MouseDown);
            // 
            // ucMsgWnd
            // 
            resources.ApplyResources(this.ucMsgWnd, "ucMsgWnd");
            this.ucMsgWnd.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.ucMsgWnd.Name = "ucMsgWnd";
            // 
            // toolStrip1
            // 
            resources.ApplyResources(this.toolStrip1, "toolStrip1");
            this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.btUpload,
            this.toolStripButton1,
            this.btCertInfo,
            this.toolStripSeparator1});
            this.toolStrip1.Name = "toolStrip1";
            // 
            // btUpload
            // 
            resources.ApplyResources(this.btUpload, "btUpload");
            this.btUpload.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.btUpload.Image = global::EdiCfg.Properties.Resources.up_24x24;
            this.btUpload.Name = "btUpload";
            this.btUpload.Click += new System.EventHandler(this.btAdd_Click);
            // 
            // toolStripButton1
            // 
            resources.ApplyResources(this.toolStripButton1, "toolStripButton1");
            this.toolStripButton1.Name = "toolStripButton1";
            // 
            // btCertInfo
            // 
            resources.ApplyResources(this.btCertInfo, "btCertInfo");
            this.btCertInfo.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.btCertInfo.Image = global::EdiCfg.Properties.Resources.mes_info;
            this.btCertInfo.Name = "btCertInfo";
            this.btCertInfo.Click += new System.EventHandler(this.btCertInfo_Click);
            // 
            // toolStripSeparator1
            // 
            resources.ApplyResources(this.toolStripSeparator1, "toolStripSeparator1");
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            // 
            // menuStrip1
            // 
            resources.ApplyResources(this.menuStrip1, "menuStrip1");
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mbtFile});
            this.menuStrip1.Name = "menuStrip1";
            // 
            // mbtFile
            // 
            resources.ApplyResources(this.mbtFile, "mbtFile");
            this.mbtFile.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mbtUpload,
            this.mbtCertInfo});
            this.mbtFile.Name = "mbtFile";
            // 
            // mbtUpload
            // 
            resources.ApplyResources(this.mbtUpload, "mbtUpload");
            this.mbtUpload.Image = global::EdiCfg.Properties.Resources.up_24x24;
            this.mbtUpload.Name = "mbtUpload";
            this.mbtUpload.Click += new System.EventHandler(this.btAdd_Click);
            // 
            // mbtCertInfo
            // 
            resources.ApplyResources(this.mbtCertInfo, "mbtCertInfo");
            this.mbtCertInfo.Image = global::EdiCfg.Properties.Resources.mes_info;
            this.mbtCertInfo.Name = "mbtCertInfo";
            this.mbtCertInfo.Click += new System.EventHandler(this.btCertInfo_Click);
            // 
            // edDir
            // 
            resources.ApplyResources(this.edDir, "edDir");
            this.edDir.Name = "edDir";
            this.edDir.TextChanged += new System.EventHandler(this.tbDir_TextChanged);
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // contextMenuStrip1
            // 
            resources.ApplyResources(this.contextMenuStrip1, "contextMenuStrip1");
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.cmbtUpload,
            this.cmbtCertInfo});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            // 
            // cmbtUpload
            // 
            resources.ApplyResources(this.cmbtUpload, "cmbtUpload");
            this.cmbtUpload.Image = global::EdiCfg.Properties.Resources.up_24x24;
            this.cmbtUpload.Name = "cmbtUpload";
            this.cmbtUpload.Click += new System.EventHandler(this.btAdd_Click);
            // 
            // cmbtCertInfo
            // 
            resources.ApplyResources(this.cmbtCertInfo, "cmbtCertInfo");
            this.cmbtCertInfo.Image = global::EdiCfg.Properties.Resources.mes_info;
            this.cmbtCertInfo.Name = "cmbtCertInfo";
            this.cmbtCertInfo.Click += new System.EventHandler(this.btCertInfo_Click);
            // 
            // btDir
            // 
            resources.ApplyResources(this.btDir, "btDir");
            this.btDir.BackColor = System.Drawing.Color.White;
            this.btDir.Name = "btDir";
            this.btDir.UseVisualStyleBackColor = false;
            this.btDir.Click += new System.EventHandler(this.btDir_Click);
            // 
            // FormCertKeysSelect
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.btDir);
            this.Controls.Add(this.splitContainer1);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.edDir);
            this.Controls.Add(this.toolStrip1);
            this.Controls.Add(this.menuStrip1);
            this.KeyPreview = true;
            this.MainMenuStrip = this.menuStrip1;
            this.MinimizeBox = false;
            this.Name = "FormCertKeysSelect";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.FormCertKeysSelect_FormClosed);
            this.Load += new System.EventHandler(this.FormCertKeysSelect_Load);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.contextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        #region Component designer variables
        private ToolStrip toolStrip1;
        private ToolStripButton btUpload;
        private MenuStrip menuStrip1;
        private ToolStripMenuItem mbtFile;
        private ToolStripMenuItem mbtUpload;
        private TextBox edDir;
        private Label label1;
        private ListView lvLoadedCerts;
        private SplitContainer splitContainer1;
        private ToolStripSeparator toolStripButton1;
        private ToolStripButton btCertInfo;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripMenuItem mbtCertInfo;
        private ContextMenuStrip contextMenuStrip1;
        private ToolStripMenuItem cmbtUpload;
        private ToolStripMenuItem cmbtCertInfo;
        private UCMessageWindow ucMsgWnd;
        private Button btDir;
        #endregion

        /// <summary>
        /// Implements the interface IComparer
        /// </summary>
        private class ItemComparer : IComparer
        {
            #region Properties
            /// <summary>
            /// Column index
            /// </summary>
            public int ColumnIndex
            {
                set
                {
                    if (this.m_columnIndex == value)
                    {
                        this.m_sortAscending = !this.m_sortAscending;
                    }
                    else
                    {
                        this.m_columnIndex = value;
                        this.m_sortAscending = true;
                    }
                }
            }
            #endregion

            #region Implementation of IComparer
            /// <summary>
            /// Compare to items
            /// </summary>
            /// <param name="x">first comparing item</param>
            /// <param name="y">second comparing item</param>
            /// <returns>
            /// < 0 - x < y
            /// = 0 - items' columns are the same
            /// > 0 - x > y
            /// </returns>
            public int Compare(object x, object y)
            {
                ListViewItem lvItemX = (ListViewItem)x;
                ListViewItem lvItemY = (ListViewItem)y;

                if (this.m_columnIndex < lvItemX.SubItems.Count && this.m_columnIndex < lvItemY.SubItems.Count)
                {
                    String strX = lvItemX.SubItems[this.m_columnIndex].Text;
                    String strY = lvItemY.SubItems[this.m_columnIndex].Text;
                    if (lvItemX.ListView.Columns[this.m_columnIndex].Tag != null)
                    {
                        Type type = (System.Type)lvItemX.ListView.Columns[this.m_columnIndex].Tag;
                        if (type == typeof(DateTime))
                        {
                            DateTime dtX = DateTime.Parse(strX);
                            DateTime dtY = DateTime.Parse(strY);
                            return System.DateTime.Compare(dtX, dtY) * (this.m_sortAscending ? 1 : -1);
                        }
                        else if (type == typeof(string))
                        {
                            return String.Compare(strX, strY) * (this.m_sortAscending ? 1 : -1);
                        }
                    }

                    return this.Comparer(strX, strY);
                }

                // Compare failed
                return 0;
            }
            #endregion

            #region Private members
            private int m_columnIndex = 0;
            private bool m_sortAscending = true;
            #endregion

            #region Constructor
            public ItemComparer()
            {
            }
            #endregion
            
            /// <summary>
            /// Compare two strings
            /// </summary>
            /// <param name="str1"></param>
            /// <param name="str2"></param>
            /// <returns></returns>
            int Comparer(string str1, string str2)
            {
                // If 10 characters and third and sixth characters are dots, then dates. 
                // Use built-in comparison
                if (str1.IndexOf('.') == 2 && str1.IndexOf('.', 3) == 5 && str1.Length == 10)
                {
                    DateTime dt1, dt2;
                    if (DateTime.TryParse(str1, out dt1) && DateTime.TryParse(str2, out dt2))
                    {
                        return DateTime.Compare(dt1, dt2) * (this.m_sortAscending ? 1 : -1);
                    }
                }
                
                // check whether both strings are numbers
                bool bIsNumber = (str1.Length > 0 && str2.Length > 0);
                String str1Str2 = str1 + str2;
                for (int i = 0; i < str1Str2.Length; i++)
                {
                    if (!Char.IsDigit(str1Str2, i))
                    {
                        bIsNumber = false;
                        break;
                    }
                }

                try
                {
                    // both numbers
                    if (bIsNumber)
                    {
                        int result = 0;
                        int iNum1 = Convert.ToInt32(str1);
                        int iNum2 = Convert.ToInt32(str2);
                        if (iNum1 > iNum2) { result = 1; }
                        if (iNum1 < iNum2) { result = -1; }
                        return result * (this.m_sortAscending ? 1 : -1);
                    }
                }
                catch (OverflowException)
                {
                }

                // all else use default comparer
                return String.Compare(str1, str2) * (this.m_sortAscending ? 1 : -1);
            }
        }
    }
}
