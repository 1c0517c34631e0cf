/*
 * Base for every wizard step. It lays out a heading, a scrollable top-down body, a message line
 * and a button row, and offers helpers that subclasses use to add lines and buttons.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RalsaNex.Tester.Views
{
    /// <summary>
    /// A wizard step: a heading, a body of lines, buttons and a message line.
    /// </summary>
    public class StepView : UserControl
    {
        protected readonly FlowLayoutPanel Body = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, AutoScroll = true, WrapContents = false };
        protected readonly FlowLayoutPanel Buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
        protected readonly Label MessageLabel = new Label { Dock = DockStyle.Bottom, Height = 40, ForeColor = Color.DarkRed };
        protected readonly Label Heading = new Label { Dock = DockStyle.Top, Height = 30, Font = new Font(FontFamily.GenericSansSerif, 12, FontStyle.Bold) };

        public StepView(string heading)
        {
            Dock = DockStyle.Fill;
            // Body is added first so that, because later controls are docked first, it fills
            // whatever the heading, message and buttons leave.
            Controls.Add(Body);
            Heading.Text = heading;
            Controls.Add(Heading);
            Controls.Add(MessageLabel);
            // Buttons is added last, so it becomes the bottom row and the message sits just above
            // it.
            Controls.Add(Buttons);
        }

        public string Message
        {
            set
            {
                MessageLabel.Text = value;
            }
        }

        protected Button AddButton(string text, Action action)
        {
            Button button = new Button { Text = text, AutoSize = true };
            // The Action is captured as given, so its target must already exist when AddButton is
            // called. The button is returned so that a caller can hide it.
            button.Click += (sender, e) => action();
            Buttons.Controls.Add(button);
            return button;
        }

        protected Label AddLine(string text)
        {
            // The width is capped at 560 with free height, so long text wraps. The label is
            // returned so that a caller can restyle it.
            Label label = new Label { Text = text, AutoSize = true, MaximumSize = new Size(560, 0) };
            Body.Controls.Add(label);
            return label;
        }
    }
}
