namespace _2000118_ValsaNoPC
{
    partial class FormDlgDataSaveWait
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
            this.textMessage = new System.Windows.Forms.Label();
            this.textBoxSaveString = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // textMessage
            // 
            this.textMessage.AutoSize = true;
            this.textMessage.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.textMessage.ForeColor = System.Drawing.Color.Red;
            this.textMessage.Location = new System.Drawing.Point(47, 38);
            this.textMessage.Name = "textMessage";
            this.textMessage.Size = new System.Drawing.Size(337, 25);
            this.textMessage.TabIndex = 0;
            this.textMessage.Text = "Wait.  Data Save in Progress...";
            // 
            // textBoxSaveString
            // 
            this.textBoxSaveString.Location = new System.Drawing.Point(12, 108);
            this.textBoxSaveString.Name = "textBoxSaveString";
            this.textBoxSaveString.ReadOnly = true;
            this.textBoxSaveString.Size = new System.Drawing.Size(471, 20);
            this.textBoxSaveString.TabIndex = 1;
            // 
            // FormDlgDataSaveWait
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(517, 194);
            this.ControlBox = false;
            this.Controls.Add(this.textBoxSaveString);
            this.Controls.Add(this.textMessage);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormDlgDataSaveWait";
            this.Text = "DataSaveWait";
            this.Load += new System.EventHandler(this.FormDlgDataSaveWait_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label textMessage;
        private System.Windows.Forms.TextBox textBoxSaveString;
    }
}
