using System;
using System.Drawing;
using System.Windows.Forms;

namespace _09SE_CFG
{
    /// <summary>
    /// The progress window shown while a device is written. Dev calls it on the UI thread while it
    /// blocks, so every call repaints the window. It stays open until the user closes it.
    /// </summary>
    public class Fortschritt : Form
    {
        ProgressBar m_bar = new ProgressBar();
        TextBox m_log = new TextBox();
        String m_step = "";
        public Fortschritt()
        {
            Text = "Progress";
            ClientSize = new Size(400, 220);
            m_bar.SetBounds(10, 10, 380, 20);
            m_log.SetBounds(10, 40, 380, 170);
            m_log.Multiline = true;
            m_log.ReadOnly = true;
            m_log.ScrollBars = ScrollBars.Vertical;
            Controls.Add(m_bar);
            Controls.Add(m_log);
        }
        /// <summary>
        /// Moves the bar and starts the step's text. A step that is repeated, as waitForReboot does
        /// while it polls, is shown once; an empty text adds nothing.
        /// </summary>
        public void setProgress(int percent, String text)
        {
            m_bar.Value = percent;
            if (text != "" && text != m_step)
            {
                m_step = text;
                m_log.AppendText(text + " ");
            }
            Refresh();
        }
        /// <summary>
        /// Adds the step's result to the log, ending the line when endOfStep is true.
        /// </summary>
        public void setText(String text, bool endOfStep)
        {
            m_log.AppendText(text + (endOfStep ? Environment.NewLine : " "));
            Refresh();
        }
    }
}
