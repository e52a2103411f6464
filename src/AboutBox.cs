using System;
using System.Windows.Forms;

namespace ChrBrotherApp
{
	partial class AboutBox : Form
	{
		public AboutBox()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			// The labels are set after InitializeComponent, so these values override whatever the
			// designer assigned.
			this.labelProductName.Text = "Syrafen Health CHR Brother";
			this.labelVersion.Text = "Version 1.0";
			this.labelCopyright.Text = @"Copyright © 2020 Syrafen Health";
			this.labelCompanyName.Text = @"All Rights Reserved.";
			this.textBoxDescription.Text = @"";
		}
	}
}
