/*
 * Starts the Windows Forms app by filling Commoncls's static fields and then building a single
 * window from them. The window shows the market name, an optional icon and logo, the company name
 * in the first loaded font, and an update notice when one is flagged.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ONEApp
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // These three calls must run before MainWindow, because the window reads marketName,
            // marketIcon, marketCode, fontCollection and the update fields they leave behind.
            Commoncls.readMarketInformation();
            Commoncls.fontInitialization();
            Commoncls.getMarketInformation();
            Application.Run(MainWindow());
        }

        static Form MainWindow()
        {
            var form = new Form { Text = Commoncls.marketName, Width = 480, Height = 320 };
            Icon icon = Commoncls.downloadMarketIcon(Commoncls.marketIcon);
            if (icon != null)
                form.Icon = icon;
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown };
            // The logo is looked up as Images/<marketCode>_logo.png under the working directory,
            // and the picture box is left out when the file is missing.
            string logo = Path.Combine(Directory.GetCurrentDirectory(), "Images", Commoncls.marketCode + "_logo.png");
            if (File.Exists(logo))
                panel.Controls.Add(new PictureBox { Image = Image.FromFile(logo), SizeMode = PictureBoxSizeMode.AutoSize });
            var company = new Label { Text = Commoncls.marketCompanyName, AutoSize = true };
            // With no loaded font families, the label keeps its default font.
            if (Commoncls.fontCollection.Families.Length > 0)
                company.Font = new Font(Commoncls.fontCollection.Families[0], 14);
            panel.Controls.Add(company);
            // Compared after ToLower, so "Yes" also shows UpdateMessage.
            if (Commoncls.updateavailable.ToLower() == "yes")
                panel.Controls.Add(new Label { Text = Commoncls.UpdateMessage, AutoSize = true });
            form.Controls.Add(panel);
            return form;
        }
    }
}
