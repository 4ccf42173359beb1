namespace Cortex {
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// About box: the program's name and version and the registration the licence check set on
    /// load ("N/A" and "00000" in demo mode).
    /// </summary>
    public class About : System.Windows.Forms.Form
    {
        private System.Windows.Forms.Label Label1;
        private System.Windows.Forms.Label Label2;
        private System.Windows.Forms.Button Button1;

        public About() {
            this.Label1 = new System.Windows.Forms.Label();
            this.Label2 = new System.Windows.Forms.Label();
            this.Button1 = new System.Windows.Forms.Button();
            this.Label1.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold);
            this.Label1.Location = new System.Drawing.Point(8, 8);
            this.Label1.Size = new System.Drawing.Size(192, 24);
            this.Label1.Text = "Cortex " + typeof(About).Assembly.GetName().Version.ToString();
            this.Label2.Location = new System.Drawing.Point(8, 40);
            this.Label2.Size = new System.Drawing.Size(192, 40);
            this.Label2.Text = "Registered to: " + RegReader.CoolName + "\nCode: " + RegReader.CoolVal;
            this.Button1.Location = new System.Drawing.Point(80, 88);
            this.Button1.Size = new System.Drawing.Size(48, 24);
            this.Button1.Text = "OK";
            this.Button1.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.AcceptButton = this.Button1;
            this.ClientSize = new System.Drawing.Size(210, 120);
            this.Controls.Add(this.Button1);
            this.Controls.Add(this.Label2);
            this.Controls.Add(this.Label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Text = "About Cortex";
        }
    }
}
