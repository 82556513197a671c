#region Using directives

using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

#endregion

namespace info.daldelin.Update
{
    internal partial class UpdateForm :
      System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UpdateForm));
            this.rtfMessage = new System.Windows.Forms.RichTextBox();
            this.btSkipUpdate = new System.Windows.Forms.Button();
            System.Windows.Forms.Button btVisitWebSite = new System.Windows.Forms.Button();
            System.Windows.Forms.Button btClose = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // btVisitWebSite
            // 
            resources.ApplyResources(btVisitWebSite, "btVisitWebSite");
            btVisitWebSite.Name = "btVisitWebSite";
            btVisitWebSite.UseVisualStyleBackColor = true;
            btVisitWebSite.Click += new System.EventHandler(this.btVisitWebSite_Click);
            // 
            // btClose
            // 
            resources.ApplyResources(btClose, "btClose");
            btClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            btClose.Name = "btClose";
            btClose.UseVisualStyleBackColor = true;
            btClose.Click += new System.EventHandler(this.btClose_Click);
            // 
            // rtfMessage
            // 
            resources.ApplyResources(this.rtfMessage, "rtfMessage");
            this.rtfMessage.BackColor = System.Drawing.SystemColors.Window;
            this.rtfMessage.Name = "rtfMessage";
            this.rtfMessage.ReadOnly = true;
            // 
            // btSkipUpdate
            // 
            resources.ApplyResources(this.btSkipUpdate, "btSkipUpdate");
            this.btSkipUpdate.Name = "btSkipUpdate";
            this.btSkipUpdate.UseVisualStyleBackColor = true;
            this.btSkipUpdate.Click += new System.EventHandler(this.btSkipUpdate_Click);
            // 
            // UpdateForm
            // 
            this.AcceptButton = btVisitWebSite;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = btClose;
            this.Controls.Add(this.btSkipUpdate);
            this.Controls.Add(btClose);
            this.Controls.Add(btVisitWebSite);
            this.Controls.Add(this.rtfMessage);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "UpdateForm";
            this.ShowIcon = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.RichTextBox rtfMessage;
        private System.Windows.Forms.Button btSkipUpdate;
    }
}
