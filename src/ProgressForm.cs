/*
 * A 400 by 30 window whose only control is a progress bar filling the client area; the bar is a
 * public field, so code outside the form sets its value.
 */
using System.Drawing;
using System.Windows.Forms;

namespace NavisToCadLib
{
    /// <summary>
    /// Окно хода выполнения публикации.
    /// </summary>
    class ProgressForm : Form
    {
        public ProgressBar progressBar = new ProgressBar { Dock = DockStyle.Fill };

        public ProgressForm()
        {
            Text = "Публикация";
            ClientSize = new Size(400, 30);
            Controls.Add(progressBar);
        }
    }
}
