/*
 * Displays Object0.png from the working directory in a picture box that resizes itself to the
 * image, loading the file when the form loads.
 */
using System;
using System.Windows.Forms;

namespace ChrBrotherApp
{
    public partial class Form_Displaypng : Form
    {
        public Form_Displaypng()
        {
            InitializeComponent();
            pictureBox1.SizeMode = PictureBoxSizeMode.AutoSize;
        }

        private void Form_Displaypng_Load(object sender, EventArgs e)
        {
            this.pictureBox1.Image = System.Drawing.Image.FromFile(@"Object0.png");
        }
    }
}
