/*
 * Displays the fields of a certificate file as a text report in a window, and defines an exception
 * that carries a severity level. The form's constructor does all the work. After
 * InitializeComponent creates the text box, it reads the file and has UniCryptWrapper parse the
 * bytes into a basic and an extended certificate structure. It then writes one labelled line per
 * field into the text box.
 */
using Edi;
using Edi.Models;
using LibEdi;
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace EdiCfg
{
    public class FormCertInfo : Form
    {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.RichTextBox rtInfo;

        /// <summary>
        /// Reads the whole file into memory and passes the bytes to both parsers. The basic
        /// structure supplies the listed fields, and the extended one is used only for the
        /// encryption check.
        /// </summary>
        public FormCertInfo(FileInfo fi)
        {
            InitializeComponent();

            byte[] certB = System.IO.File.ReadAllBytes(fi.FullName);

            UACertInfo pStructRes = default(UACertInfo);
            UniCryptWrapper.UCL_Cert_GetStructB(certB, out pStructRes);

            UAExtCertInfo extCInfo;
            UniCryptWrapper.UCL_Cert_GetExtStructB(certB, out extCInfo);

            Text = string.Format(Properties.Resources.InfoAboutCert, fi.Name);

            var sb = new StringBuilder();
            // The warning goes first, followed by a blank line, when the extended data says the
            // certificate is not for encryption.
            if (!Crypto.IsSertForCrypt(extCInfo))
            {
                sb.Append(Properties.Resources.WarningNotForEnc + Environment.NewLine + Environment.NewLine);
            }
            sb.Append(Properties.Resources.SerialNumber + pStructRes.Serial + Environment.NewLine);
            sb.Append(Properties.Resources.EdrpouInstitution + pStructRes.EDRPOU + Environment.NewLine);
            sb.Append(Properties.Resources.DRFOperson + pStructRes.DRFO + Environment.NewLine);
            sb.Append(Properties.Resources.NamePerson + pStructRes.Name + Environment.NewLine);
            sb.Append(Properties.Resources.Email + pStructRes.Email + Environment.NewLine);
            sb.Append(Properties.Resources.Position + pStructRes.Title + Environment.NewLine);
            sb.Append(Properties.Resources.ZipCode + pStructRes.PostalCode + Environment.NewLine);
            sb.Append(Properties.Resources.Region + pStructRes.Obl + Environment.NewLine);
            sb.Append(Properties.Resources.Area + pStructRes.Rayon + Environment.NewLine);
            sb.Append(Properties.Resources.Address + pStructRes.Adres + Environment.NewLine);
            sb.Append(Properties.Resources.Phone + pStructRes.Tel + Environment.NewLine);
            sb.Append(Properties.Resources.StartDate + pStructRes.GetDateBeg.ToString() + Environment.NewLine);
            sb.Append(Properties.Resources.ExpiritDate + pStructRes.GetDateEnd.ToString() + Environment.NewLine);
            sb.Append(Properties.Resources.Issuer + pStructRes.Issuer + Environment.NewLine);

            var s = Properties.Resources.NotDefine;
            // Maps the numeric certificate type to a role label. Codes other than 0, 1, 2, 5 and 7
            // keep the NotDefine text.
            switch (pStructRes.Type)
            {
                case 0: s = Properties.Resources.Director; break;
                case 1: s = Properties.Resources.Accountant; break;
                case 2: s = Properties.Resources.Stamp; break;
                case 5: s = Properties.Resources.Registrator; break;
                case 7: s = Properties.Resources.Physical; break;
            }
            sb.Append(Properties.Resources.CertType + s + Environment.NewLine);
            sb.Append(Properties.Resources.CertNumber + pStructRes.SerialVALREREL + Environment.NewLine);
            sb.Append(Properties.Resources.Scheme + pStructRes.PKAlg.ToString() + Environment.NewLine);
            sb.Append(Properties.Resources.CertSerial + pStructRes.SN + Environment.NewLine);
            sb.Append(Properties.Resources.IssuerSerial + pStructRes.IssuerSN + Environment.NewLine);
            sb.Append(Properties.Resources.Department + pStructRes.UnitName + Environment.NewLine);
            // The last line gets no trailing newline.
            sb.Append(Properties.Resources.EDDR + pStructRes.EDDRU);

            rtInfo.Text = sb.ToString();
        }

        /// <summary>
        /// Disposes designer components only on an explicit Dispose, not from the finalizer, then
        /// lets the base form release its controls.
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
        /// The text box's remaining layout properties and the form's own come from its resource
        /// file through ApplyResources. SuspendLayout and ResumeLayout keep layout from running
        /// while the control is added.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormCertInfo));
            this.rtInfo = new System.Windows.Forms.RichTextBox();
            this.SuspendLayout();
            // 
            // rtInfo
            // 
            resources.ApplyResources(this.rtInfo, "rtInfo");
            this.rtInfo.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.rtInfo.Name = "rtInfo";
            // 
            // FormCertInfo
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.Controls.Add(this.rtInfo);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormCertInfo";
            this.ShowIcon = false;
            this.ResumeLayout(false);
        }
    }

    /// <summary>
    /// Carries a message together with a severity of info, warning or error, so the code that
    /// catches it can choose how to present it.
    /// </summary>
    public class FormCertKeysException : Exception
    {
        public enum ExceptionType
        {
            info,
            warning,
            error
        }

        public ExceptionType excpType { get; set; }

        public FormCertKeysException(string msg, ExceptionType extype) : base(msg)
        {
            excpType = extype;
        }
    }
}
