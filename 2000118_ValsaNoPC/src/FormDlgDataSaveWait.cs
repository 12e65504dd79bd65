/*
 * A fixed-size "data save in progress" window with no control box; callers set its headline and a
 * read-only text line, and read that line back.
 */
using System;
using System.Windows.Forms;

namespace _2000118_ValsaNoPC
{
    public partial class FormDlgDataSaveWait : Form
    {
        public FormDlgDataSaveWait()
        {
            InitializeComponent();
        }
        public void GetString(ref string str)
        {
            str = textBoxSaveString.Text;
        }
        public void UpdateString(string str)
        {
            textBoxSaveString.Text = str;
        }
        public void SetMessage(string str)
        {
            textMessage.Text = str;
        }
        private void FormDlgDataSaveWait_Load(object sender, EventArgs e)
        {

        }
    }
}
