/*
 * Runs a console host for the hook. It sets a small fixed-layout page as the application's root
 * and starts the hook with the first argument as its settings text. It then sends each line of
 * standard input as one message on a local channel. The channel name is a fixed GUID string
 * followed by the Pid that Parameters reads from the same settings text. Each reply, or the error
 * of a failed send, is printed as it completes, until standard input ends.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Messaging;
using SLHook;

namespace Example
{
    /// <summary>
    /// Does the host's part: builds a small page, starts the hook with the settings text of the first
    /// argument, then sends each line of standard input to the hook's channel and prints each reply.
    /// </summary>
    class Program
    {
        static void Main(String[] args)
        {
            // With no argument, null is passed as the settings text both to the hook and to the
            // Parameters built for the channel name.
            String settings = args.Length > 0 ? args[0] : null;
            new Application().RootVisual = BuildPage();
            SLHookEntry.Start(settings);

            LocalMessageSender sender = new LocalMessageSender("{EB0F87BD-77C5-4050-9348-B4DEBEAA660B}" + new Parameters(settings).Pid);
            sender.SendCompleted += (s, e) =>
            {
                if (e.Error != null)
                    Console.Error.WriteLine(e.Error.Message);
                // This also runs after an error is printed, and a null Response then prints as an
                // empty line.
                Console.WriteLine(e.Response);
            };

            String line;
            // ReadLine gives null only at the end of input, which ends the program; an empty line
            // is still sent as a message.
            while ((line = Console.ReadLine()) != null)
                sender.SendAsync(line);
        }

        static Canvas BuildPage()
        {
            Canvas root = new Canvas { Width = 400, Height = 300 };
            TextBlock status = new TextBlock { Name = "statusText" };
            Button okButton = new Button { Name = "okButton", Content = new TextBlock { Text = "OK" } };
            // A click, whether by a user or by an invoke through the button's peer, shows in
            // statusText, so its effect can be read back.
            okButton.Click += (s, e) => status.Text = "OK clicked";
            ListBox colorList = new ListBox { Name = "colorList" };
            foreach (String color in new String[] { "Red", "Green", "Blue" })
                colorList.Items.Add(new ListBoxItem { Height = 20, Content = new TextBlock { Text = color } });

            Place(root, new TextBlock { Text = "Name:" }, 10, 10, 60, 20);
            Place(root, new TextBox { Name = "nameBox" }, 80, 10, 150, 20);
            Place(root, okButton, 10, 40, 80, 24);
            Place(root, status, 100, 40, 150, 20);
            Place(root, new CheckBox { Name = "agreeCheck", Content = new TextBlock { Text = "I agree" } }, 10, 70, 150, 20);
            Place(root, colorList, 10, 100, 120, 60);

            Button closeButton = new Button { Name = "closeButton", Width = 100, Height = 24, Content = new TextBlock { Text = "Close" } };
            // The popup is never added to the canvas; setting IsOpen shows it, and its offsets put
            // the Close button's top-left corner at 250,100.
            new Popup { HorizontalOffset = 250, VerticalOffset = 100, Child = closeButton, IsOpen = true };
            return root;
        }

        /// <summary>
        /// Gives the element a fixed size and canvas position, for example 80 by 24 at left 10 and
        /// top 40 for the OK button.
        /// </summary>
        static void Place(Canvas canvas, FrameworkElement element, double left, double top, double width, double height)
        {
            element.Width = width;
            element.Height = height;
            Canvas.SetLeft(element, left);
            Canvas.SetTop(element, top);
            canvas.Children.Add(element);
        }
    }
}
