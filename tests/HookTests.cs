/*
 * Exercises a hook that answers JSON-array requests over local messaging, and a wildcard matcher.
 * A static constructor builds one page of controls, opens a popup over part of it and makes it the
 * application's root visual. Each test instance takes the next Pid and starts a hook on it.
 * Requests go through Ask, which prefixes [1, type, pid], and Send, which posts to the channel
 * named Channel plus the Pid. Assertions compare raw reply strings or parsed reply elements.
 * Parallel runs are disabled because the Pid counter and the page are static and shared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Messaging;
using SLHook;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Each test starts a hook on a Pid of its own, as the host does, and sends it requests over the
    /// local-messaging channel about one page shared by all tests.
    /// </summary>
    public class HookTests
    {
        /// <summary>
        /// The receiver's channel name is this value with the decimal Pid appended, so each hook
        /// listens on its own channel.
        /// </summary>
        private const String Channel = "{EB0F87BD-77C5-4050-9348-B4DEBEAA660B}";
        /// <summary>
        /// Raised before use, so the first test instance gets 7001; the logging test also takes
        /// values from it, so no two hooks share a Pid.
        /// </summary>
        private static int lastPid = 7000;

        private static readonly Canvas root = new Canvas { Width = 300, Height = 200 };
        private static readonly TextBox nameBox = new TextBox { Name = "nameBox" };
        private static readonly TextBlock status = new TextBlock { Name = "status" };
        private static readonly CheckBox agreeCheck = new CheckBox { Name = "agreeCheck", Content = new TextBlock { Text = "Agree" } };
        private static readonly ListBox colors = new ListBox { Name = "colors" };
        private static readonly Canvas panel = new Canvas { Name = "panel" };

        private readonly int pid;

        /// <summary>
        /// Layout in root coordinates: row 0 holds the label and boxes, row 30 the buttons and
        /// status, row 60 the check box, and from row 90 the list (0..100, 90..150) and the panel
        /// (150..250, 90..190).
        /// </summary>
        static HookTests()
        {
            Button okButton = new Button { Name = "okButton", Content = new TextBlock { Text = "OK" } };
            // Click_InvokesAButtonAndRefusesAPanel reads status.Text to see that the hook's click
            // reached this handler.
            okButton.Click += (s, e) => status.Text = "OK clicked";
            foreach (String color in new String[] { "Red", "Green", "Blue" })
                colors.Items.Add(new ListBoxItem { Height = 20, Content = new TextBlock { Text = color } });

            Place(root, new TextBlock { Text = "Name" }, 0, 0, 50, 20);
            Place(root, nameBox, 60, 0, 100, 20);
            Place(root, new TextBox { Name = "readOnlyBox", Text = "fixed", IsReadOnly = true }, 170, 0, 100, 20);
            Place(root, okButton, 0, 30, 60, 20);
            // Two unnamed buttons with equal caption, used to test counting of look-alikes and
            // picking the nth match.
            Place(root, new Button { Content = new TextBlock { Text = "Same" } }, 70, 30, 60, 20);
            Place(root, new Button { Content = new TextBlock { Text = "Same" } }, 140, 30, 60, 20);
            Place(root, status, 210, 30, 80, 20);
            Place(root, agreeCheck, 0, 60, 100, 20);
            Place(root, colors, 0, 90, 100, 60);
            Place(root, panel, 150, 90, 100, 100);
            Place(panel, new Button { Name = "innerButton", Content = new TextBlock { Text = "Inner" } }, 10, 10, 50, 20);

            // The popup lies over innerButton.
            Button popupButton = new Button { Name = "popupButton", Width = 50, Height = 20, Content = new TextBlock { Text = "Popup" } };
            // Offsets 160,100 with a 50x20 child cover exactly innerButton's area (panel 150,90
            // plus 10,10), so a point there must resolve to the popup first.
            new Popup { HorizontalOffset = 160, VerticalOffset = 100, Child = popupButton, IsOpen = true };
            new Application().RootVisual = root;
        }

        public HookTests()
        {
            // xUnit builds a new instance for each test, so each test talks to a fresh hook that
            // has not yet seen any ids.
            pid = ++lastPid;
            SLHookEntry.Start("{\"Pid\":" + pid + "}");
        }

        /// <summary>
        /// Sizes are set on the element itself, so a control's rectangle in replies is left, top,
        /// left+width, top+height.
        /// </summary>
        private static void Place(Canvas canvas, FrameworkElement element, double left, double top, double width, double height)
        {
            element.Width = width;
            element.Height = height;
            Canvas.SetLeft(element, left);
            Canvas.SetTop(element, top);
            canvas.Children.Add(element);
        }

        /// <summary>
        /// The reply is read right after SendAsync returns, so a reply only comes back if
        /// SendCompleted has run by then; otherwise null is returned.
        /// </summary>
        private static String Send(int receiverPid, String message)
        {
            String reply = null;
            LocalMessageSender sender = new LocalMessageSender(Channel + receiverPid);
            sender.SendCompleted += (s, e) => reply = e.Response;
            sender.SendAsync(message);
            return reply;
        }

        // Sends [1, type, pid, args...] to this test's hook.
        private String Ask(int type, params object[] args)
        {
            // The pid goes into the request body as well as the channel name.
            List<object> request = new List<object> { 1, type, pid };
            request.AddRange(args);
            return Send(pid, JsonSerializer.Serialize(request));
        }

        private JsonElement AskArray(int type, params object[] args)
        {
            // Parses the reply as a JSON array so tests can index into it; an empty reply would
            // throw here.
            return JsonDocument.Parse(Ask(type, args)).RootElement;
        }

        // The id of the first element with that name, anywhere.
        private String Id(String name)
        {
            // In a type-8 reply, index 2 holds the count and each match takes five entries from
            // index 3, an id and then left, top, right, bottom; so [3] is the first match's id.
            return AskArray(8, "", "", name, "", 1, true)[3].GetString();
        }

        private static String CaptureError(Action action)
        {
            // Console.Error is put back in finally, so a throwing action cannot leave later tests
            // writing into the capture buffer.
            TextWriter error = Console.Error;
            StringWriter captured = new StringWriter();
            Console.SetError(captured);
            try
            {
                action();
            }
            finally
            {
                Console.SetError(error);
            }
            return captured.ToString();
        }

        [Fact]
        public void Start_ReadsPidAndRefusesASecondHookOnIt()
        {
            // The second Start on the same Pid must leave the first hook answering; the echo
            // before and after shows that.
            Assert.Equal("[1,0]", Send(pid, "[1,18]"));
            String error = CaptureError(() => SLHookEntry.Start("{\"Pid\":" + pid + "}"));
            Assert.Contains("already listens", error);
            Assert.Equal("[1,0]", Send(pid, "[1,18]"));
        }

        [Fact]
        public void Start_UnreadableSettingsKeepPidZero()
        {
            // With unparsable settings the hook is expected on Pid 0, so the echo is sent to
            // channel Channel plus "0".
            SLHookEntry.Start("not json");
            Assert.Equal("[1,0]", Send(0, "[1,18]"));
        }

        [Fact]
        public void ConsoleLogging_WritesInfoAndErrorLinesThroughThePageScript()
        {
            // Takes a Pid of its own so that turning on console logging does not change the hook
            // started for this test instance.
            int loggingPid = ++lastPid;
            String output = CaptureError(() =>
            {
                SLHookEntry.Start("{\"Pid\":" + loggingPid + ",\"EnableConsoleLogging\":true}");
                Send(loggingPid, "[1,4]");
            });
            Assert.Contains("SLHook: Info: : Inject(pid " + loggingPid + ") started", output);
            // Type 4 is not a known request, so it both yields the logged error and, in
            // BadRequests, an empty reply.
            Assert.Contains("SLHook: ***ERROR: : MessageReceived - Invalid request ID: 4", output);
        }

        [Fact]
        public void Ping_AnswersItsPidOrZero()
        {
            // A type-5 request carrying this hook's Pid is answered with that Pid; any other Pid,
            // such as 1, gets 0.
            Assert.Equal("[5," + pid + "]", Send(pid, "[5,0," + pid + "]"));
            Assert.Equal("[5,0]", Send(pid, "[5,0,1]"));
        }

        [Fact]
        public void Echo_AnswersNoError()
        {
            Assert.Equal("[1,0]", Ask(18));
        }

        [Fact]
        public void BadRequests_GiveEmptyRepliesAndTheHookGoesOn()
        {
            // A truncated array, an unknown type and an unknown id each give an empty string; the
            // final echo shows the hook still answers afterwards.
            Assert.Equal("", Send(pid, "[1,9,"));
            Assert.Equal("", Ask(4));
            Assert.Equal("", Ask(9, "999999", "name"));
            Assert.Equal("[1,0]", Ask(18));
        }

        [Fact]
        public void ElementAtPoint_HitsAnOpenPopupFirst()
        {
            // Point (165,105) lies inside both innerButton and the popup's button; the popup's
            // button must win.
            Assert.Equal("[1,0,\"" + Id("popupButton") + "\"]", Ask(1, "", 165, 105, 0));
        }

        [Fact]
        public void ElementAtPoint_FollowsThePurposeAndFallsBackToTheRoot()
        {
            // The fourth argument changes which element the same point resolves to: 0 gives the
            // named button, 1 its caption TextBlock, 3 at a list item gives the list.
            Assert.Equal("[1,0,\"okButton\"]", Ask(9, AskArray(1, "", 5, 35, 0)[2], "name"));
            Assert.Equal("[1,0,\"TextBlock\"]", Ask(9, AskArray(1, "", 5, 35, 1)[2], "role"));
            Assert.Equal("[1,0,\"colors\"]", Ask(9, AskArray(1, "", 5, 115, 3)[2], "name"));
            // (500,500) is outside the 300x200 root, so the hit falls back to the root, whose
            // parent reply is empty.
            Assert.Equal("[1,0,\"\"]", Ask(6, AskArray(1, "", 500, 500, 0)[2]));
        }

        [Fact]
        public void Rectangle_IsRelativeToTheRoot()
        {
            // Worked: panel at 150,90 plus 10,10 gives 160,100; adding the 50x20 size gives
            // 210,120.
            Assert.Equal("[1,0,160,100,210,120]", Ask(2, Id("innerButton")));
        }

        [Fact]
        public void Parent_GivesTheParentOrEmptyAtTheTop()
        {
            String panelId = Id("panel");
            Assert.Equal("[1,0,\"" + panelId + "\"]", Ask(6, Id("innerButton")));
            // The panel's parent is the root; asking for the root's parent gives an empty id.
            String rootId = AskArray(6, panelId)[2].GetString();
            Assert.Equal("[1,0,\"\"]", Ask(6, rootId));
        }

        [Fact]
        public void Ancestry_ListsParentsAndTheNearestNamedOne()
        {
            String captionId = AskArray(8, "", "TextBlock", "", "Inner", 1, true)[3].GetString();
            JsonElement reply = AskArray(17, captionId);
            // The caption's chain has three ancestors: innerButton, panel and the root, plus the
            // two trailing counts asserted below.
            Assert.Equal(8, reply.GetArrayLength());
            Assert.Equal(3, reply[2].GetInt32());
            Assert.Equal(Id("innerButton"), reply[3].GetString());
            Assert.Equal(Id("panel"), reply[4].GetString());
            Assert.Equal(1, reply[6].GetInt32());
            Assert.Equal(0, reply[7].GetInt32());
        }

        [Fact]
        public void IdInfo_GivesTypeNameTextAndIndex()
        {
            // Arguments after the id are "", 1 and false; the reply holds type, name, text and the
            // look-alike index 0.
            Assert.Equal("[1,0,\"Button\",\"okButton\",\"\",0]", Ask(7, Id("okButton"), "", 1, false));
        }

        [Fact]
        public void IdInfo_CountsLookAlikesAndEnsuresUniqueness()
        {
            JsonElement same = AskArray(8, "", "Button", "", "Same", -1, true);
            String first = same[3].GetString();
            String second = same[8].GetString();
            Assert.Equal("[1,0,\"Button\",\"\",\"Same\",0]", Ask(7, first, "", 1, false));
            // Passing true as the last argument raises the first look-alike's index from 0 to 1;
            // the second "Same" button reports 2.
            Assert.Equal("[1,0,\"Button\",\"\",\"Same\",1]", Ask(7, first, "", 1, true));
            Assert.Equal("[1,0,\"Button\",\"\",\"Same\",2]", Ask(7, second, "", 1, false));
        }

        [Fact]
        public void Find_GivesIdsAndRectangles()
        {
            Assert.Equal("[1,0,1,\"" + Id("okButton") + "\",0,30,60,50]", Ask(8, "", "Button", "ok*", "", 1, true));
        }

        [Fact]
        public void Find_TakesNthAllChildrenOrDescendantsAndOpenPopups()
        {
            // Taking the 2nd "Same" match gives the button placed at left 140.
            Assert.Equal(140, AskArray(8, "", "Button", "", "Same", 2, true)[4].GetInt32());
            // Buttons on the page: okButton, two "Same", innerButton and popupButton; -1 returns
            // all five.
            Assert.Equal(5, AskArray(8, "", "Button", "", "", -1, true)[2].GetInt32());
            String panelId = Id("panel");
            Assert.Equal(1, AskArray(8, panelId, "TextBlock", "", "", -1, true)[2].GetInt32());
            // The panel's only TextBlock is inside innerButton, so it is found with true but not
            // with false.
            Assert.Equal(0, AskArray(8, panelId, "TextBlock", "", "", -1, false)[2].GetInt32());
            Assert.Equal("[1,0,1,\"" + Id("popupButton") + "\",160,100,210,120]", Ask(8, "", "", "popupButton", "", 1, true));
        }

        [Fact]
        public void Attribute_GivesRoleNameTextAndState()
        {
            String readOnlyId = Id("readOnlyBox");
            Assert.Equal("[1,0,\"TextBox\"]", Ask(9, readOnlyId, "Role"));
            Assert.Equal("[1,0,\"readOnlyBox\"]", Ask(9, readOnlyId, "name"));
            Assert.Equal("[1,0,\"fixed\"]", Ask(9, readOnlyId, "text"));
            Assert.Equal("[1,0,\"Agree\"]", Ask(9, Id("agreeCheck"), "text"));
            // readOnlyBox is read-only, on screen and enabled, which the state lists
            // comma-separated.
            Assert.Equal("[1,0,\"readonly,visible,enabled\"]", Ask(9, readOnlyId, "aastate"));
        }

        [Fact]
        public void Click_InvokesAButtonAndRefusesAPanel()
        {
            Assert.Equal("[1,0]", Ask(10, Id("okButton")));
            Assert.Equal("OK clicked", status.Text);
            // -14 is the reply code for an element that cannot take the action.
            Assert.Equal("[1,-14]", Ask(10, Id("panel")));
        }

        [Fact]
        public void SetText_WritesAnEditableBoxAndRefusesAReadOnlyOne()
        {
            Assert.Equal("[1,0]", Ask(11, Id("nameBox"), "hello"));
            Assert.Equal("hello", nameBox.Text);
            Assert.Equal("[1,-14]", Ask(11, Id("readOnlyBox"), "changed"));
            Assert.Equal("[1,-14]", Ask(11, Id("okButton"), "changed"));
        }

        [Fact]
        public void Focus_FocusesAControlThatIsThenTheFocusedElement()
        {
            String nameBoxId = Id("nameBox");
            Assert.Equal("[1,0]", Ask(12, nameBoxId));
            Assert.Equal("[1,0,\"" + nameBoxId + "\"]", Ask(13));
            // Boolean attributes come back as the string "1".
            Assert.Equal("[1,0,\"1\"]", Ask(9, nameBoxId, "hasfocus"));
            Assert.Equal("[1,-14]", Ask(12, Id("status")));
        }

        [Fact]
        public void Check_ChecksAndUnchecksAndRefusesAButton()
        {
            String checkId = Id("agreeCheck");
            Assert.Equal("[1,0]", Ask(14, checkId, true));
            Assert.Equal("[1,0,\"1\"]", Ask(9, checkId, "checked"));
            Assert.Equal("[1,0]", Ask(14, checkId, false));
            // Reads the CheckBox directly to show the hook cleared the real control, not just its
            // reply.
            Assert.False(agreeCheck.IsChecked);
            Assert.Equal("[1,-14]", Ask(14, Id("okButton"), true));
        }

        [Fact]
        public void ListItems_GivesAllTexts()
        {
            Assert.Equal("[1,0,3,\"Red\",\"Green\",\"Blue\"]", Ask(15, Id("colors"), false));
        }

        [Fact]
        public void SelectItem_SelectsTheMatchingItemOnly()
        {
            String colorsId = Id("colors");
            Assert.Equal("[1,0]", Ask(16, colorsId, "Gr*"));
            // With true only selected items are listed: one item, "Green", matched by "Gr*".
            Assert.Equal("[1,0,1,\"Green\"]", Ask(15, colorsId, true));
            Assert.Equal("[1,-14]", Ask(16, colorsId, "Purple"));
        }

        [Fact]
        public void Release_ForgetsTheIdOnceItsCountIsSpent()
        {
            String id = Id("okButton");
            Assert.Equal("[1,0,true]", Ask(3, id));
            // The id was taken once by Id, so one release forgets it and the next finds nothing.
            Assert.Equal("[1,0,false]", Ask(3, id));
        }
    }

    public class WildcardTests
    {
        [Fact]
        public void EqualsOrMatch_TakesEqualityStarAndQuestionMark()
        {
            // Parentheses and dots are plain characters, and equal strings match without
            // wildcards.
            Assert.True(Wildcard.equalsOrMatch("a.b(c)", "a.b(c)"));
            Assert.True(Wildcard.equalsOrMatch("Green", "G*n"));
            Assert.True(Wildcard.equalsOrMatch("Green", "Green*"));
            Assert.False(Wildcard.equalsOrMatch("Green", "G*x"));
            Assert.True(Wildcard.equalsOrMatch("Green", "Gr??n"));
            // Each ? stands for exactly one character, so "Gr?n" is one short of "Green".
            Assert.False(Wildcard.equalsOrMatch("Green", "Gr?n"));
            // Matching is case-sensitive, and a null value never matches, not even "*".
            Assert.False(Wildcard.equalsOrMatch("green", "Green"));
            Assert.False(Wildcard.equalsOrMatch(null, "*"));
        }
    }
}
