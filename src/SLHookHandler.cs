/*
 * Serves element-inspection and control requests that arrive as JSON arrays over a Silverlight
 * local messaging channel named after a process ID, and answers each with a JSON array that echoes
 * the caller's sequence number. Inject opens the channel, and receiver_MessageReceived parses each
 * message, answers pings itself and sends everything else through a table of handlers keyed by
 * request type. Handlers refer to UI elements by numeric IDs that GetElemID hands out and
 * GetElementByID resolves. Two dictionaries, kept in step, map elements to reference-counted IDs
 * and back. Element lookup walks the visual tree and the child tree of each open popup, and most
 * actions go through automation peers and their patterns.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Messaging;
using System.Windows.Threading;
using UiPathSLHook;

namespace SLHook
{
    /// <summary>
    /// Holds the per-instance ID tables and the handler table, and serves every request from the
    /// messaging callback; an ID stays resolvable until its references are all released.
    /// </summary>
    class SLHookHandler
    {
        #region Fields

        /// <summary>
        /// Request type codes, read from index 1 of each incoming array. The ping code is answered
        /// inline by receiver_MessageReceived and has no entry in handlersMap.
        /// </summary>
        private const int PING_SLHOOK_MSG = 0;
        private const int ELEM_FROM_POINT_MSG = 1;
        private const int GET_ELEM_RECT_MSG = 2;
        private const int RELEASE_OBJ_MSG = 3;
        private const int GET_ELEM_VALUE_MSG = 4;
        private const int GET_ELEM_IN_CONTAINER_MSG = 5;
        private const int GET_PARENT_ELEM_MSG = 6;
        private const int GET_ID_INFO_MSG = 7;
        private const int FIND_ELEM_COLLECTION = 8;
        private const int GET_ATTRIBUTE_MSG = 9;
        private const int CLICK_ELEM_MSG = 10;
        private const int SET_VALUE_MSG = 11;
        private const int SET_FOCUS_MSG = 12;
        private const int GET_FOCUSED_MSG = 13;
        private const int CHECK_ELEM_MSG = 14;
        private const int GET_ITEMS_MSG = 15;
        private const int SELECT_ITEM_MSG = 16;
        private const int GET_ANCESTRY_INFO_MSG = 17;
        private const int SLHOOK_ECHO_MSG = 18;

        /// <summary>
        /// Status codes placed first in each handler result; the negative one is returned when the
        /// element lacks the automation pattern or type that an action needs.
        /// </summary>
        private const int SLB_NOERR = 0;
        private const int SLB_OP_NOT_SUPPORTED = -14;
        /// <summary>
        /// Static, so all instances draw from one counter; numbering starts at 1 and only grows,
        /// and released numbers are not reused.
        /// </summary>
        private static int lastElemeID = 1;
        /// <summary>
        /// Static and only ever set to true, by a constructor whose parameters enable console
        /// logging; once set, DTInfo and DTError write to the browser console for every instance.
        /// </summary>
        static bool logMessagesToBrowserConsole = false;
        private Parameters _parameters = null;
        LocalMessageReceiver messageReceiver;
        /// <summary>
        /// Process ID given to Inject; it forms part of the channel name and is what a ping must
        /// match. It stays -1 until Inject runs.
        /// </summary>
        int pid = -1;

        /// <summary>
        /// Request type to handler, filled once in the constructor; a request type with no entry
        /// gets an empty response.
        /// </summary>
        private Dictionary<int, RequestHandler> handlersMap = new Dictionary<int, RequestHandler>();
        /// <summary>
        /// Both maps change together: GetElemID adds to both and OnReleaseObj removes from both.
        /// The value here also counts how many times the element's ID has been handed out.
        /// </summary>
        private Dictionary<UIElement, IDRefCount> elemToIdMap = new Dictionary<UIElement, IDRefCount>();
        private Dictionary<long, UIElement> idToElemMap = new Dictionary<long, UIElement>();

        /// <summary>
        /// Pairs an issued ID with the number of times it has been handed out; the count starts at
        /// 1 because issuing the ID is itself the first hand-out.
        /// </summary>
        class IDRefCount
        {
            public long id;
            public long refCount;

            public IDRefCount(long newId)
            {
                id = newId;
                refCount = 1;
            }
        }

        /// <summary>
        /// Receives the request array with the sequence number already removed, so index 0 is the
        /// request type and handlers read their arguments from index 2 on. Returns an array whose
        /// first item is a status code, or null to leave the response empty.
        /// </summary>
        private delegate JsonArray RequestHandler(JsonArray arr);
        #endregion

        #region Construction & Destruction

        /// <summary>
        /// Registers one handler per request type; Dictionary.Add throws on a duplicate key, so
        /// each type can be registered only once.
        /// </summary>
        public SLHookHandler(Parameters _parameters)
        {
            this._parameters = _parameters;

            if(_parameters.EnableConsoleLogging)
            {
                logMessagesToBrowserConsole = true;
            }

            handlersMap.Add(ELEM_FROM_POINT_MSG, new RequestHandler(OnElemFromPoint));
            handlersMap.Add(GET_ELEM_RECT_MSG, new RequestHandler(OnGetRectangle));
            handlersMap.Add(RELEASE_OBJ_MSG, new RequestHandler(OnReleaseObj));
            handlersMap.Add(GET_PARENT_ELEM_MSG, new RequestHandler(OnGetParent));
            handlersMap.Add(GET_ID_INFO_MSG, new RequestHandler(OnGetIdInfo));
            handlersMap.Add(FIND_ELEM_COLLECTION, new RequestHandler(OnFindCollection));
            handlersMap.Add(GET_ATTRIBUTE_MSG, new RequestHandler(OnGetAttribute));
            handlersMap.Add(CLICK_ELEM_MSG, new RequestHandler(OnClickElem));
            handlersMap.Add(SET_VALUE_MSG, new RequestHandler(OnSetValue));
            handlersMap.Add(SET_FOCUS_MSG, new RequestHandler(OnSetFocus));
            handlersMap.Add(GET_FOCUSED_MSG, new RequestHandler(OnGetFocus));
            handlersMap.Add(CHECK_ELEM_MSG, new RequestHandler(OnCheckElement));
            handlersMap.Add(GET_ITEMS_MSG, new RequestHandler(OnGetItems));
            handlersMap.Add(SELECT_ITEM_MSG, new RequestHandler(OnSelectItem));
            handlersMap.Add(GET_ANCESTRY_INFO_MSG, new RequestHandler(OnGetAncestryInfo));
            handlersMap.Add(SLHOOK_ECHO_MSG, new RequestHandler(OnEchoMsg));
        }

        #endregion

        #region Methods

        /// <summary>
        /// Listens on a channel whose name is a fixed prefix followed by the process ID, in global
        /// name scope and open to any domain, so a sender needs only the ID to reach this instance.
        /// The long ID is narrowed to int. If Listen throws ListenFailedException, for example
        /// because another receiver already holds the name, the error is logged and shown in a
        /// message box and Inject returns normally without a listener. Every other exception is
        /// logged and rethrown.
        /// </summary>
        public void Inject(long pidParam)
        {
            pid = (int)(pidParam);
            
            // pid is used to create a channel identifier unique for the instance/process
            DTInfo("Inject(pid " + pid + ") started");
            String channel = "{EB0F87BD-77C5-4050-9348-B4DEBEAA660B}" + pid;
            DTInfo("Using SLHook channel: " + channel);
            messageReceiver = new LocalMessageReceiver(channel, ReceiverNameScope.Global, LocalMessageReceiver.AnyDomain);
            messageReceiver.DisableSenderTrustCheck = true;
            messageReceiver.MessageReceived += new EventHandler<MessageReceivedEventArgs>(receiver_MessageReceived);
            try
            {
                DTInfo("Start listening");
                messageReceiver.Listen();
            }
            catch (ListenFailedException e)
            {
                DTError("Inject thrown ListenFailedException: " + e.Message);
                MessageBox.Show(e.Message);
            }
            catch (ObjectDisposedException e)
            {
                DTError("Inject thrown ObjectDisposedException: " + e.Message + ". Rethrow");
                throw;
            }
            catch (InvalidOperationException e)
            {
                DTError("Inject thrown InvalidOperationException: " + e.Message + ". Rethrow");
                throw;
            }
            catch (Exception e)
            {
                DTError("Inject thrown unknown exception: " + e.Message + ". Rethrow");
                throw;
            }
            DTInfo("Inject(pid " + pid + ") ended");
        }

        /// <summary>
        /// Expects a JSON array whose first two items are whole numbers: the sequence number and
        /// the request type. The response is set to an empty string first, and that is what the
        /// sender gets if parsing fails, an item has the wrong type, the type is unknown, the
        /// handler returns null or anything throws; each of these cases is only logged.
        /// </summary>
        void receiver_MessageReceived(object sender, MessageReceivedEventArgs e)
        {
            DTInfo("MessageReceived - message length: " + (e.Message == null ? 0 : e.Message.Length));

            e.Response = "";
            try
            {
                object jsonObj = null;
                if (!SimpleJson.TryDeserializeObject(e.Message, out jsonObj))
                {
                    throw new Exception("MessageReceived: Cannot parse Json");
                }

                JsonArray jsonArr = (JsonArray)jsonObj;
                // Both casts rely on SimpleJson reading whole numbers as long; a fractional number
                // or a string throws InvalidCastException, which the catch below logs.
                int seq = (int)((long)jsonArr[0]);
                int requestType = (int)((long)jsonArr[1]);

                // Ping returns [seq,pid] when the requested process ID equals this instance's pid
                // and [seq,0] otherwise. For example, seq 5 asking for 1234 on instance 1234 gets
                // [5,1234].
                if (requestType == PING_SLHOOK_MSG)
                {
                    long reqPID = (long)jsonArr[2];
                    e.Response = string.Format("[{0},{1}]", seq, reqPID == pid ? pid : 0);
                    return;
                }

                // The sequence number is removed so the handler sees the request type at index 0;
                // it is put back at the front of the result below.
                jsonArr.RemoveAt(0);

                RequestHandler handler = null;
                if (handlersMap.TryGetValue(requestType, out handler))
                {
                    JsonArray result = handler(jsonArr);
                    if (result != null)
                    {
                        // The reply becomes [seq, status, ...]; for example, a hit test that
                        // returned ID 42 on request 7 yields [7,0,"42"].
                        result.Insert(0, seq);
                        e.Response = result.ToString();
                    }
                    else
                    {
                        DTError("MessageReceived - Null result for request ID: " + requestType);
                    }
                }
                else
                {
                    DTError("MessageReceived - Invalid request ID: " + requestType);
                }
            }
            catch (Exception ex)
            {
                DTError("MessageReceived: Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Hit-tests the host point given by arr[3] and arr[4], with the purpose code at arr[5]
        /// deciding which control types end the search early. Returns [status, ID as a string] and
        /// always returns an ID, because the root visual stands in when nothing is hit.
        /// </summary>
        private JsonArray OnElemFromPoint(JsonArray arr)
        {
            int x = (int)((long)arr[3]);
            int y = (int)((long)arr[4]);
            ElementPurpose elementPurpose = (ElementPurpose)(long)arr[5];

            Point pt = new Point(x, y);
            // Open popups are tried before the root visual, so an open popup's content wins over
            // whatever lies beneath it.
            UIElement elem = HitTestPopupElem(pt, elementPurpose);
            UIElement rootElem = Application.Current.RootVisual;
            if (elem == null)
            {
                elem = HitTest(rootElem, pt, elementPurpose);
            }

            if (elem == null)
            {
                DTInfo("OnElemFromPoint: elem not found use root");
                elem = rootElem;
            }

            // Each hand-out adds one reference to the ID, and OnReleaseObj gives one back.
            string resultID = GetElemID(elem).ToString();
            DTInfo("OnElemFromPoint: result id=" + resultID);

            JsonArray resultArr = new JsonArray();
            resultArr.Add(SLB_NOERR);
            resultArr.Add(resultID);
            return resultArr;
        }
        
        /// <summary>
        /// Returns [status, parent ID], with an empty string when the element has no UIElement
        /// visual parent, as at the root visual. An ID that parses but is not in the table gives a
        /// null result and therefore an empty response.
        /// </summary>
        private JsonArray OnGetParent(JsonArray arr)
        {
            // Convert.ToInt32 throws for non-numeric text or values outside the int range, and
            // receiver_MessageReceived turns that into an empty response. A null string converts
            // to 0, which is never issued, so it ends as an unknown element.
            long elemID = Convert.ToInt32((string)(arr[2]));

            DTInfo("OnGetParent request: id=" + elemID);
            UIElement elem = GetElementByID(elemID);
            if (elem == null)
            {
                DTError("Cannot find UIElement for id=" + elemID);
                return null;
            }

            JsonArray resultArr = new JsonArray();
            resultArr.Add(SLB_NOERR);

            UIElement parentElem = VisualTreeHelper.GetParent(elem) as UIElement;
            if (parentElem == null)
            {
                resultArr.Add("");
            }
            else
            {
                string resultID = GetElemID(parentElem).ToString();
                resultArr.Add(resultID);
                DTInfo("OnGetParent: result id=" + resultID);
            }

            return resultArr;
        }

        /// <summary>
        /// An element counts as interesting when its Name is set to something other than
        /// whitespace; OnGetAncestryInfo uses this to mark named ancestors.
        /// </summary>
        bool IsElementInterestingForSelector(UIElement elem)
        {
            string name = elem.GetValue(FrameworkElement.NameProperty) as string;
            if (!string.IsNullOrWhiteSpace(name))
                return true;
            return false;
        }

        /// <summary>
        /// Climbs visual parents and returns the topmost UIElement ancestor. It never returns the
        /// element itself, and returns null when the element has no UIElement parent.
        /// </summary>
        UIElement GetTopParent(UIElement elem)
        {
            UIElement parent = VisualTreeHelper.GetParent(elem) as UIElement;
            elem = null;
            while (parent != null)
            {
                elem = parent;
                parent = VisualTreeHelper.GetParent(elem) as UIElement;
            }
            return elem;
        }

        /// <summary>
        /// Finds elements matching optional type, name and text patterns. arr[2] is the scope
        /// element ID, or empty for the whole UI. arr[6] chooses the match: negative for all, 0 or
        /// 1 for the first, n for the nth. arr[7] true walks all descendants and false only direct
        /// children. Returns [status, count, then for each match its ID and its left, top, right
        /// and bottom in root-visual coordinates].
        /// </summary>
        private JsonArray OnFindCollection(JsonArray arr)
        {
            UIElement parentElem = null;
            string elemIDStr = (string)(arr[2]);
            string elemType = (string)(arr[3]);
            string elemName = (string)(arr[4]);
            string elemWildcardTxt = (string)(arr[5]);
            long idx = (long)arr[6];
            Boolean nonImmediateMode = (Boolean)arr[7];

            // findAllMatches is set before idx is adjusted, so only a negative idx means all
            // matches.
            bool findAllMatches = idx < 0;   // idx < 0 => return all matches 
            if (idx == 0)  // 0 too means find first match
                idx = 1;

            if (!String.IsNullOrEmpty(elemIDStr))
            {
                long elemID = Convert.ToInt32(elemIDStr);
                parentElem = GetElementByID(elemID);
                if (parentElem == null)
                {
                    DTError("OnFindCollection: cannot find UIElement for id=" + elemID);
                    return null;
                }
            }

            // Each non-empty criterion must pass Wildcard.equalsOrMatch and empty criteria are
            // ignored, so with all three empty every element matches. The text compared is the
            // untruncated TextBlock text under the element.
            var checkElement = new CheckElement(e =>
            {
                if (!String.IsNullOrEmpty(elemType) && !Wildcard.equalsOrMatch(GetElemType(e), elemType))
                    return false; // Mismatch on type

                if (!String.IsNullOrEmpty(elemName) && !Wildcard.equalsOrMatch(e.GetValue(FrameworkElement.NameProperty) as string, elemName))
                    return false; // Mismatch on name

                if (!String.IsNullOrEmpty(elemWildcardTxt) && !Wildcard.equalsOrMatch(GetTextContent(e, false), elemWildcardTxt))
                    return false;  // Mismatch on text content

                return true; // Match
            });

            // idx counts down inside the visitor. With idx 3, successive matches take it to 2, 1
            // and then 0, so the third match is kept and the walk stops.
            List<UIElement> results = new List<UIElement>(idx < 0 ? 128 : 1);
            // skipFirst stops the scope element from matching itself when its subtree is walked.
            // The whole-UI and immediate paths clear it, so the root visual, each popup child or
            // each direct child can match.
            bool skipFirst = true;
            VisitElement browseProc = dpElem =>
            {
                if (skipFirst)
                {
                    skipFirst = false;
                    return true;
                }

                // Visual trees can contain DependencyObjects that are not UIElements; these are
                // not tested, but returning true lets the walk continue below them.
                UIElement elem = dpElem as UIElement;
                if (elem == null)
                    return true;

                if (checkElement(elem))
                {
                    if (findAllMatches)
                        results.Add(elem);
                    else if (--idx == 0)
                    {
                        results.Add(elem);
                        return false;
                    }
                }

                return true;
            };

            if (nonImmediateMode)     // Non-immediate mode
            {
                if (parentElem == null)  // Search on all graph
                {
                    skipFirst = false;
                    BrowseHierarchy(Application.Current.RootVisual, browseProc);
                    // Popups are searched only when the main tree gave no match or all matches are
                    // wanted, and the loop stops at the first popup that supplies the wanted
                    // match.
                    if (results.Count == 0 || findAllMatches)
                    {
                        foreach (Popup popup in VisualTreeHelper.GetOpenPopups())
                        {
                            skipFirst = false;
                            BrowseHierarchy(popup.Child, browseProc);
                            if (results.Count > 0 && !findAllMatches)
                                break;
                        }
                    }
                }
                else
                    BrowseHierarchy(parentElem, browseProc);
            }
            else        // Immediate mode
            {
                skipFirst = false;
                // With no scope ID, BrowseChildren treats the root visual and the child of each
                // open popup as the top-level children.
                BrowseChildren(parentElem, browseProc);
            }

            JsonArray resultArr = new JsonArray();
            resultArr.Add(SLB_NOERR);
            resultArr.Add(results.Count);
            foreach (UIElement resultElem in results)
            {
                string resultID = GetElemID(resultElem).ToString();
                resultArr.Add(resultID);

                // get coordinates relative to the root visual
                GeneralTransform gt = resultElem.TransformToVisual(Application.Current.RootVisual);
                // Coordinates are truncated to int and the size is the rendered size. For example,
                // an offset of (10.7, 20.2) with a size of 100.9 by 30 gives 10, 20, 110, 50.
                Point offset = gt.Transform(new Point(0, 0));
                int topLeftX = (int)offset.X;
                int topLeftY = (int)offset.Y;
                int bottomRightX = topLeftX + (int)resultElem.RenderSize.Width;
                int bottomRightY = topLeftY + (int)resultElem.RenderSize.Height;

                resultArr.Add(topLeftX);
                resultArr.Add(topLeftY);
                resultArr.Add(bottomRightX);
                resultArr.Add(bottomRightY);
            }

            return resultArr;
        }

        /// <summary>
        /// Reads the attribute named by arr[3] without regard to case: role, name, text, hasfocus,
        /// checked or aastate. Any other name returns null, which gives an empty response. Returns
        /// [status, value], with booleans written as "1" or "0".
        /// </summary>
        private JsonArray OnGetAttribute(JsonArray arr)
        {
            long elemID = Convert.ToInt32((string)(arr[2]));

            UIElement elem = GetElementByID(elemID);
            if (elem == null)
            {
                DTError("Cannot find UIElement for id=" + elemID);
                return null;
            }

            string attribName = (string)arr[3];
            attribName = attribName.ToLower();

            string value;

            // Role is the type name without its namespace. For checked, IsChecked throws when the
            // element has no Toggle pattern, which ends as an empty response; aastate handles that
            // case instead.
            if (attribName == "role")
                value = GetElemType(elem);
            else if (attribName == "name")
                value = (string)elem.GetValue(FrameworkElement.NameProperty);
            else if (attribName == "text")
            {
                // Text prefers the automation Value. GetValue returns null only when there is no
                // peer or no Value pattern, so only then is TextBlock text used; a Value pattern
                // holding nothing yields "".
                value = GetValue(elem);
                if (value == null)
                    value = GetTextContent(elem, false);
            }
            else if (attribName == "hasfocus")
                value = HasFocus(elem) ? "1" : "0";
            else if (attribName == "checked")
                value = IsChecked(elem) ? "1" : "0";
            else if (attribName == "aastate")
                value = GetAAState(elem);
            else
                return null;

            JsonArray resultArr = new JsonArray();
            resultArr.Add(SLB_NOERR);
            resultArr.Add(value);
            return resultArr;
        }


        /// <summary>
        /// Builds selector data for an element as [status, type, name, text, index]. arr[3]
        /// optionally gives the scope element for the index, arr[4] greater than 0 asks for an
        /// index, and a nonzero arr[5] asks ComputeIndex to prove uniqueness.
        /// </summary>
        private JsonArray OnGetIdInfo(JsonArray arr)
        {
            long elemID = Convert.ToInt32((string)(arr[2]));
            UIElement elem = GetElementByID(elemID);
            if (elem == null)
            {
                DTError("Cannot find UIElement for id=" + elemID);
                return null;
            }

            string parentElemIDStr = (string)(arr[3]);
            UIElement parentElem = null;

            // A blank scope ID leaves the scope null, so ComputeIndex searches the whole UI
            // including popups.
            if (!String.IsNullOrWhiteSpace(parentElemIDStr))
            {
                long parentElemID = Convert.ToInt32(parentElemIDStr);

                parentElem = GetElementByID(parentElemID);
                if (parentElem == null)
                {
                    DTError("Cannot find parent UIElement for id=" + elemID);
                    return null;
                }
            }

            int idx = 0;
            string type = GetElemType(elem);
            string name = (string)elem.GetValue(FrameworkElement.NameProperty);
            string textContent = "";
            // Text is gathered up front only for unnamed elements, truncated to 64 characters.
            if (string.IsNullOrWhiteSpace(name))
                textContent = GetTextContent(elem, true);
            long flag = Convert.ToInt32(arr[4]);
            Boolean ensureUniqueIdx = Convert.ToInt32(arr[5]) != 0;

            // The index stays 0 when none is requested.
            if (flag > 0)
                idx = ComputeIndex(parentElem, elem, type, name, textContent, ensureUniqueIdx);
            // When type and name alone leave the element ambiguous and no text has been used yet,
            // the text is fetched and the index is recomputed with it as an extra criterion. For
            // example, a named Button that is the second with its name gets index 2; if its text
            // is "OK" and no earlier match has that text, the recomputed index is 0. With no text
            // the first index stands.
            if (idx > 0 && string.IsNullOrWhiteSpace(textContent))
            {
                textContent = GetTextContent(elem, true);
                if (!string.IsNullOrWhiteSpace(textContent))
                    idx = ComputeIndex(parentElem, elem, type, name, textContent, ensureUniqueIdx);
            }

            JsonArray resultArr = new JsonArray();
            resultArr.Add(SLB_NOERR);
            resultArr.Add(type);
            resultArr.Add(name);
            resultArr.Add(textContent);
            resultArr.Add(idx);
            return resultArr;
        }

        /// <summary>
        /// Clicks through the automation Invoke pattern. An element without a peer or without that
        /// pattern gets the not-supported status rather than a null result.
        /// </summary>
        private JsonArray OnClickElem(JsonArray arr)
        {
            long elemID = Convert.ToInt32((string)(arr[2]));
            DTInfo("OnClickElem request: id=" + elemID);

            UIElement elem = GetElementByID(elemID);
            if (elem == null)
            {
                DTError("Cannot find UIElement for id=" + elemID);
                return null;
            }

            JsonArray resultArr = new JsonArray();

            AutomationPeer peer = FrameworkElementAutomationPeer.CreatePeerForElement(elem);
            if (peer == null)
            {
                DTError("Cannot get automation peer");
                resultArr.Add(SLB_OP_NOT_SUPPORTED);
                return resultArr;
            }

            IInvokeProvider clsPrv = peer.GetPattern(PatternInterface.Invoke) as IInvokeProvider;
            if (clsPrv == null)
            {
                DTError("Cannot get invoke provider");
                resultArr.Add(SLB_OP_NOT_SUPPORTED);
                return resultArr;
            }

            clsPrv.Invoke();
            resultArr.Add(SLB_NOERR);
            return resultArr;
        }

        /// <summary>
        /// Writes arr[3] through the Value pattern. Elements without the pattern, and those whose
        /// value is read-only, get the not-supported status.
        /// </summary>
        private JsonArray OnSetValue(JsonArray arr)
        {
            long elemID = Convert.ToInt32((string)(arr[2]));
            string text = (string)(arr[3]);
            DTInfo("OnWriteText request: id=" + elemID);

            UIElement elem = GetElementByID(elemID);
            if (elem == null)
            {
                DTError("Cannot find UIElement for id=" + elemID);
                return null;
            }

            JsonArray resultArr = new JsonArray();

            AutomationPeer peer = FrameworkElementAutomationPeer.CreatePeerForElement(elem);
            if (peer == null)
            {
                DTError("Cannot get automation peer");
                resultArr.Add(SLB_OP_NOT_SUPPORTED);
                return resultArr;
            }

            IValueProvider vlrPrv = peer.GetPattern(PatternInterface.Value) as IValueProvider;
            if (vlrPrv == null)
            {
                DTError("Cannot get invoke provider");
                resultArr.Add(SLB_OP_NOT_SUPPORTED);
                return resultArr;
            }

            if (vlrPrv.IsReadOnly)
            {
                DTError("Readonly object");
                resultArr.Add(SLB_OP_NOT_SUPPORTED);
                return resultArr;
            }

            vlrPrv.SetValue(text);
            resultArr.Add(SLB_NOERR);
            return resultArr;
        }

        /// <summary>
        /// Drives the Toggle pattern toward On when arr[3] is true and toward Off otherwise.
        /// </summary>
        private JsonArray OnCheckElement(JsonArray arr)
        {
            long elemID = Convert.ToInt32((string)(arr[2]));
            DTInfo("OnCheckElement request: id=" + elemID);

            Boolean bCheck = (Boolean)arr[3];

            UIElement elem = GetElementByID(elemID);
            if (elem == null)
            {
                DTError("Cannot find UIElement for id=" + elemID);
                return null;
            }

            JsonArray resultArr = new JsonArray();

            AutomationPeer peer = FrameworkElementAutomationPeer.CreatePeerForElement(elem);
            if (peer != null)
            {
                IToggleProvider tgPrv = peer.GetPattern(PatternInterface.Toggle) as IToggleProvider;
                if (tgPrv != null)
                {
                    // Toggle is called at most once, and not at all when the state already
                    // matches.
                    if (bCheck)
                    {
                        if (tgPrv.ToggleState != ToggleState.On)
                            tgPrv.Toggle();
                    }
                    else
                    {
                        if (tgPrv.ToggleState != ToggleState.Off)
                            tgPrv.Toggle();
                    }
                    resultArr.Add(SLB_NOERR);
                    return resultArr;
                }
            }
            DTError("Control not checkable");
            resultArr.Add(SLB_OP_NOT_SUPPORTED);
            return resultArr;
        }


        /// <summary>
        /// Lists the text of a container's selectable children: all of them, or only the selected
        /// ones when arr[3] is true. The element must have the Selection pattern, and a child
        /// counts only if it has the SelectionItem pattern. Returns [status, count, texts...].
        /// </summary>
        private JsonArray OnGetItems(JsonArray arr)
        {
            long elemID = Convert.ToInt32((string)(arr[2]));
            DTInfo("OnGetItems request: id=" + elemID);

            Boolean selectedOnly = (Boolean)arr[3];

            UIElement elem = GetElementByID(elemID);
            if (elem == null)
            {
                DTError("Cannot find UIElement for id=" + elemID);
                return null;
            }

            JsonArray resultArr = new JsonArray();

            AutomationPeer peer = FrameworkElementAutomationPeer.CreatePeerForElement(elem);
            if (peer != null)
            {
                ISelectionProvider itmPrv = peer.GetPattern(PatternInterface.Selection) as ISelectionProvider;
                if (itmPrv == null)
                {
                    DTError("Control not an items container");
                    resultArr.Add(SLB_OP_NOT_SUPPORTED);
                    return resultArr;
                }

                List<string> strItems = new List<string>();

                IEnumerable<AutomationPeer> children = peer.GetChildren();
                foreach (AutomationPeer child in children)
                {
                    ISelectionItemProvider itemPrv = child.GetPattern(PatternInterface.SelectionItem) as ISelectionItemProvider;
                    if (itemPrv != null)
                    {
                        if (!selectedOnly || itemPrv.IsSelected)
                        {
                            // Text comes from the child's TextBlocks, or from the peer's name when
                            // there are none. Children whose text is still empty are left out, so
                            // the count can be smaller than the number of items.
                            string textContent = GetTextContent(child, false);
                            if (!string.IsNullOrEmpty(textContent))
                                strItems.Add(textContent);
                        }
                    }
                }

                resultArr.Add(SLB_NOERR);
                resultArr.Add(strItems.Count);
                foreach (string textContent in strItems)
                {
                    resultArr.Add(textContent);
                }
                return resultArr;
            }
            else
            {
                DTError("Control not an items container");
                resultArr.Add(SLB_OP_NOT_SUPPORTED);
                return resultArr;
            }
        }

        /// <summary>
        /// Selects the first selectable child whose text equals or matches arr[3] through
        /// Wildcard.equalsOrMatch. Later matches are ignored, and no match gives the not-supported
        /// status.
        /// </summary>
        private JsonArray OnSelectItem(JsonArray arr)
        {
            long elemID = Convert.ToInt32((string)(arr[2]));
            DTInfo("OnSelectItem request: id=" + elemID);
            string strItem = (string)(arr[3]);

            UIElement elem = GetElementByID(elemID);
            if (elem == null)
            {
                DTError("Cannot find UIElement for id=" + elemID);
                return null;
            }

            JsonArray resultArr = new JsonArray();

            AutomationPeer peer = FrameworkElementAutomationPeer.CreatePeerForElement(elem);
            if (peer == null)
            {
                DTError("Control not an items container");
                resultArr.Add(SLB_OP_NOT_SUPPORTED);
                return resultArr;
            }

            ISelectionProvider itmPrv = peer.GetPattern(PatternInterface.Selection) as ISelectionProvider;
            if (itmPrv == null)
            {
                DTError("Control not an items container");
                resultArr.Add(SLB_OP_NOT_SUPPORTED);
                return resultArr;
            }

            bool found = false;
            IEnumerable<AutomationPeer> children = peer.GetChildren();
            foreach (AutomationPeer child in children)
            {
                ISelectionItemProvider itemPrv = child.GetPattern(PatternInterface.SelectionItem) as ISelectionItemProvider;
                if (itemPrv != null)
                {
                    if (Wildcard.equalsOrMatch(GetTextContent(child, true), strItem))
                    {
                        // An item that is already selected is left as it is.
                        if (!itemPrv.IsSelected)
                            itemPrv.Select();
                        found = true;
                        break;
                    }
                }
            }

            if (!found)
                DTError("Cannot find item: " + strItem);
            resultArr.Add(found ? SLB_NOERR : SLB_OP_NOT_SUPPORTED);
            return resultArr;
        }

        /// <summary>
        /// Returns the IDs of all UIElement ancestors, nearest first, plus the position in that
        /// list of the nearest named ancestor. The reply is [status, n, IDs..., m, positions...],
        /// where m is 0 or 1.
        /// </summary>
        private JsonArray OnGetAncestryInfo(JsonArray arr)
        {
            long elemID = Convert.ToInt32((string)(arr[2]));

            UIElement elem = GetElementByID(elemID);
            if (elem == null)
            {
                DTError("OnGetAncestryInfo: cannot find UIElement for id=" + elemID);
                return null;
            }

            // A position is looked for only when the element itself has no name, and the flag is
            // cleared after the first hit, so at most one is added. For example, an unnamed
            // element with an unnamed parent and a named grandparent gives m = 1 and position 1.
            bool getMinimalInterestingIdx = true;
            if (IsElementInterestingForSelector(elem))
                getMinimalInterestingIdx = false;

            List<string> parentIDs = new List<string>();
            List<long> interestingIndexes = new List<long>();

            UIElement parentElem = VisualTreeHelper.GetParent(elem) as UIElement;
            while (parentElem != null)
            {
                // Each ancestor ID handed out here adds a reference, so each one needs its own
                // release.
                string resultID = GetElemID(parentElem).ToString();
                parentIDs.Add(resultID);
                if (getMinimalInterestingIdx && IsElementInterestingForSelector(parentElem))
                {
                    interestingIndexes.Add(parentIDs.Count - 1);
                    getMinimalInterestingIdx = false;
                }

                parentElem = VisualTreeHelper.GetParent(parentElem) as UIElement;
            }

            JsonArray resultArr = new JsonArray();
            resultArr.Add(SLB_NOERR);

            resultArr.Add(parentIDs.Count);
            foreach (string resultID in parentIDs)
            {
                resultArr.Add(resultID);
            }
            resultArr.Add(interestingIndexes.Count);
            foreach (long resultIdx in interestingIndexes)
            {
                resultArr.Add(resultIdx);
            }
            return resultArr;
        }



        /// <summary>
        /// Focuses the element only if it is a Control; other elements get the not-supported
        /// status.
        /// </summary>
        private JsonArray OnSetFocus(JsonArray arr)
        {
            long elemID = Convert.ToInt32((string)(arr[2]));

            DTInfo("OnSetFocus request: id=" + elemID);
            UIElement elem = GetElementByID(elemID);
            if (elem == null)
            {
                DTError("Cannot find UIElement for id=" + elemID);
                return null;
            }

            JsonArray resultArr = new JsonArray();

            Control ctrl = elem as Control;
            if (ctrl == null)
            {
                DTError("Not a control");
                resultArr.Add(SLB_OP_NOT_SUPPORTED);
                return resultArr;
            }

            // Inside a browser, the plug-in's host element is given browser focus before the
            // control is focused; out of browser there is no host page to focus.
            if(!Application.Current.IsRunningOutOfBrowser)
                HtmlPage.Plugin.Focus();     
            
            ctrl.Focus();
            resultArr.Add(SLB_NOERR);

            return resultArr;
        }

        /// <summary>
        /// Reports the focused element's ID, or an empty string when nothing is focused or the
        /// focused object is not a UIElement; the status is success either way.
        /// </summary>
        private JsonArray OnGetFocus(JsonArray arr)
        {
            UIElement elem = FocusManager.GetFocusedElement() as UIElement;
            JsonArray resultArr = new JsonArray();
            resultArr.Add(SLB_NOERR);
            if (elem != null)
            {
                string resultID = GetElemID(elem).ToString();
                DTInfo("OnGetFocus: result id=" + resultID);
                resultArr.Add(resultID);
            }
            else
            {
                resultArr.Add("");
            }

            return resultArr;
        }

        /// <summary>
        /// Returns [status, left, top, right, bottom] relative to the root visual. Right and bottom
        /// add the truncated rendered size to the truncated origin.
        /// </summary>
        private JsonArray OnGetRectangle(JsonArray arr)
        {
            long elemID = Convert.ToInt32((string)(arr[2]));
            DTInfo("OnGetRectangle request: id=" + elemID);
            UIElement elem = GetElementByID(elemID);
            if (elem == null)
            {
                DTError("Cannot find UIElement for id=" + elemID);
                return null;
            }

            GeneralTransform gt = elem.TransformToVisual(Application.Current.RootVisual);
            Point offset = gt.Transform(new Point(0, 0));

            int topLeftX = (int)offset.X;
            int topLeftY = (int)offset.Y;
            int bottomRightX = topLeftX + (int)elem.RenderSize.Width;
            int bottomRightY = topLeftY + (int)elem.RenderSize.Height;

            JsonArray resultArr = new JsonArray();
            resultArr.Add(SLB_NOERR);
            resultArr.Add(topLeftX);
            resultArr.Add(topLeftY);
            resultArr.Add(bottomRightX);
            resultArr.Add(bottomRightY);

            return resultArr;
        }

        /// <summary>
        /// Gives back one reference to an ID. Returns [status, true] on success and [status, false]
        /// for an unknown ID, and the status is success in both cases.
        /// </summary>
        private JsonArray OnReleaseObj(JsonArray arr)
        {
            long elemID = Convert.ToInt32((string)(arr[2]));
            DTInfo("OnReleaseObj request: id=" + elemID);

            JsonArray resultArr = new JsonArray();
            resultArr.Add(SLB_NOERR);

            UIElement elem = GetElementByID(elemID);
            if (elem == null)
            {
                DTError("Cannot find UIElement for id=" + elemID);
                resultArr.Add(false);
                return resultArr;
            }

            IDRefCount elemRefID;
            if (!elemToIdMap.TryGetValue(elem, out elemRefID))
            {
                DTError("Cannot find elemRefID for id=" + elemID);
                resultArr.Add(false);
                return resultArr;
            }

            // At count 1 the element leaves both maps and the ID stops resolving; otherwise only
            // the count drops. For example, an ID handed out twice needs two releases before it
            // disappears.
            if (elemRefID.refCount == 1)
            {
                elemToIdMap.Remove(elem);
                idToElemMap.Remove(elemID);
            }
            else
            {
                elemRefID.refCount--;
            }

            resultArr.Add(true);
            return resultArr;
        }

        /// <summary>
        /// Returns only the success status; once the sequence number is added, the reply is
        /// [seq,0].
        /// </summary>
        private JsonArray OnEchoMsg(JsonArray arr)
        {
            JsonArray resultArr = new JsonArray();
            resultArr.Add(SLB_NOERR);
            return resultArr;
        }

        /// <summary>
        /// Unlike the criteria in OnFindCollection, type and name must be exactly equal here, case
        /// included; only the text goes through Wildcard.equalsOrMatch. Empty criteria are skipped.
        /// </summary>
        bool CheckElemAttributes(UIElement e, string elemType, string elemName, string elemWildcardTxt)
        {
            if (!string.IsNullOrEmpty(elemType) && !GetElemType(e).Equals(elemType))
                return false;

            if (!string.IsNullOrEmpty(elemName))
            {
                string name = e.GetValue(FrameworkElement.NameProperty) as string;
                if (!elemName.Equals(name))
                    return false;
            }

            if (!string.IsNullOrEmpty(elemWildcardTxt) && !Wildcard.equalsOrMatch(GetTextContent(e, false), elemWildcardTxt))
                return false;

            return true;
        }


        /// <summary>
        /// Visitor for BrowseHierarchy and BrowseChildren: returning true continues the walk and
        /// false stops it entirely.
        /// </summary>
        private delegate bool VisitElement(DependencyObject crntElem);

        /// <summary>
        /// Computes an index that tells the element apart from others under the scope that match
        /// the same type, name and text criteria. It walks the scope depth-first and counts the
        /// matches met before the element. With no scope, the root visual and then the open popups
        /// are searched, and the root itself can count.
        /// </summary>
        int ComputeIndex(UIElement parentElem, UIElement elem, string elemType, string elemName, string elemWildcardTxt, bool ensureUniqueMatchingIdx)
        {
            bool skipFirstElement = true; // skip the element being tested
            bool searchPopups = false;
            if (parentElem == null)
            {
                parentElem = Application.Current.RootVisual;
                skipFirstElement = false;
                searchPopups = true;
            }
            int matches = 0;
            bool found = false;
            bool unique = true;
            // Reminder: all elements inside open Popup's ar l expanded on a separate tree, not related to normal Children element

            VisitElement browseProc = delegate(DependencyObject de)
            {
                if (skipFirstElement)
                {
                    skipFirstElement = false;
                    return true;
                }
                UIElement e = de as UIElement;
                if (e == null)
                    return true;

                // The target is not tested against the criteria. Finding it ends the walk, unless
                // uniqueness must be proven and nothing preceded it, in which case the walk goes
                // on to look for a later match.
                if (!found && e.Equals(elem))
                {
                    found = true;
                    if (!ensureUniqueMatchingIdx || matches > 0)
                        return false;
                    else
                        return true;
                }

                if (CheckElemAttributes(e, elemType, elemName, elemWildcardTxt))
                {
                    // A match after the target means it is not unique, so the walk stops because
                    // the answer is known.
                    if (found)
                    {
                        unique = false;
                        return false;
                    }
                    matches++;
                }

                return true;
            };

            BrowseHierarchy(parentElem, browseProc);

            // Popups are searched only when the target was not found in the main tree.
            if (searchPopups && !found)
            {
                foreach (Popup popup in VisualTreeHelper.GetOpenPopups())
                {
                    BrowseHierarchy(popup.Child, browseProc);
                    if (found)
                        break;
                }
            }


            // With no earlier match, the index is 0 when no later match exists and 1 when one
            // does; with n earlier matches it is n + 1, so two earlier matches give 3.
            int resultIdx = 0;
            if (matches == 0)
            {
                resultIdx = unique ? 0 : 1; // 0 -- unique, 1 -- found but not unique
            }
            else
                resultIdx = matches + 1;

            return resultIdx;
        }

        // Browse entire graph
        bool BrowseHierarchy(DependencyObject crntParent, VisitElement visit)
        {
            // Walks pre-order and depth-first: each node is visited before its children, and
            // children are visited in index order. A false from the visitor at any depth unwinds
            // every level and is returned.
            if (!visit(crntParent))
                return false;

            int childrenCount = VisualTreeHelper.GetChildrenCount(crntParent);
            for (int i = 0; i < childrenCount; ++i)
            {
                DependencyObject childElem = VisualTreeHelper.GetChild(crntParent, i);
                if (!BrowseHierarchy(childElem, visit))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Visits only the direct visual children of crntParent. A null parent stands for the top
        /// level, made up of the root visual and the child of each open popup.
        /// </summary>
        bool BrowseChildren(DependencyObject crntParent, VisitElement visit)
        {
            if (crntParent == null)
            {
                if (!visit(Application.Current.RootVisual))  // simulate root element
                    return false;

                foreach (Popup popup in VisualTreeHelper.GetOpenPopups())
                {
                    if (!visit(popup.Child))
                        return false;
                }
                return false;
            }

            int childrenCount = VisualTreeHelper.GetChildrenCount(crntParent);
            for (int i = 0; i < childrenCount; ++i)
            {
                DependencyObject childElem = VisualTreeHelper.GetChild(crntParent, i);
                if (!visit(childElem))
                    return false;
            }

            return true;
        }

        #region Elem attributes
        /// <summary>
        /// True only when the element has a peer that reports keyboard focus.
        /// </summary>
        private bool HasFocus(UIElement elem)
        {
            AutomationPeer peer = FrameworkElementAutomationPeer.CreatePeerForElement(elem);
            if (peer != null)
            {
                if (peer.HasKeyboardFocus())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Throws instead of returning false when there is no peer or no Toggle pattern; GetAAState
        /// relies on this to leave out the checked flag for such elements.
        /// </summary>
        private bool IsChecked(UIElement elem)
        {
            AutomationPeer peer = FrameworkElementAutomationPeer.CreatePeerForElement(elem);
            if (peer != null)
            {
                IToggleProvider tgPrv = peer.GetPattern(PatternInterface.Toggle) as IToggleProvider;
                if (tgPrv != null)
                {
                    return tgPrv.ToggleState == ToggleState.On;
                }
            }

            throw new Exception("Not a checkable element");
        }

        /// <summary>
        /// A missing peer counts as disabled.
        /// </summary>
        private bool IsEnabled(UIElement elem)
        {
            AutomationPeer peer = FrameworkElementAutomationPeer.CreatePeerForElement(elem);
            return peer != null  &&  peer.IsEnabled();
        }

        /// <summary>
        /// A missing peer counts as on screen.
        /// </summary>
        private bool IsOffScreen(UIElement elem)
        {
            AutomationPeer peer = FrameworkElementAutomationPeer.CreatePeerForElement(elem);
            return peer != null && peer.IsOffscreen();
        }

        /// <summary>
        /// Returns false when there is no peer or no Value pattern.
        /// </summary>
        private bool IsReadonly(UIElement elem)
        {
            AutomationPeer peer = FrameworkElementAutomationPeer.CreatePeerForElement(elem);
            if (peer != null)
            {
                IValueProvider vlrPrv = peer.GetPattern(PatternInterface.Value) as IValueProvider;
                if (vlrPrv != null)
                {
                    return vlrPrv.IsReadOnly;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds comma-separated state flags in a fixed order: focused, checked or unchecked,
        /// readonly, offscreen, visible or hidden, enabled or disabled. Only the last flag has no
        /// trailing comma. For example, a focused, enabled, checked checkbox gives
        /// "focused,checked,visible,enabled".
        /// </summary>
        private string GetAAState(UIElement elem)
        {
            string AAState = "";
            if (HasFocus(elem))
                AAState += "focused,";

            // The exception from IsChecked marks an element that cannot be checked, which then
            // gets neither checked nor unchecked.
            try
            {
                AAState += IsChecked(elem) ? "checked," : "unchecked,";
            }
            catch (Exception)
            {
            }

            if (IsReadonly(elem))
                AAState += "readonly,";

            if (IsOffScreen(elem))
                AAState += "offscreen,";

            // Only the element's own Visibility is read, so an element inside a collapsed ancestor
            // still reads as visible.
            AAState += elem.Visibility == Visibility.Visible ? "visible," : "hidden,";
            AAState += IsEnabled(elem) ? "enabled" : "disabled";

            return AAState;
        }

        /// <summary>
        /// Returns the Value pattern's value, with null turned into "". It returns null only when
        /// there is no peer or no Value pattern, and OnGetAttribute uses that to fall back to
        /// TextBlock text.
        /// </summary>
        private string GetValue(UIElement elem)
        {
            AutomationPeer peer = FrameworkElementAutomationPeer.CreatePeerForElement(elem);
            if (peer == null)
            {
                DTError("Cannot get automation peer");
                return null;
            }

            IValueProvider vlrPrv = peer.GetPattern(PatternInterface.Value) as IValueProvider;
            if (vlrPrv == null)
            {
                DTError("Cannot get value provider");
                return null;
            }

            string val = vlrPrv.Value;
            if (val == null)
                val = "";

            return val;
        }
        #endregion


        /// <summary>
        /// Text for an automation peer: the TextBlock text under the peer's owner element, or the
        /// peer's name when that text is empty. The peer must be a FrameworkElementAutomationPeer
        /// for its owner to be reached.
        /// </summary>
        private string GetTextContent(AutomationPeer elemAP, Boolean truncate)
        {
            UIElement elem = (elemAP as FrameworkElementAutomationPeer).Owner;
            string textContent = GetTextContent(elem, false);
            if (string.IsNullOrEmpty(textContent))
            {
                textContent = elemAP.GetName();
            }
            
            return textContent;
        }
                
        /// <summary>
        /// Joins the Text of every TextBlock in the element's subtree, the element included, in
        /// depth-first order with single spaces between. Each piece is prefixed with a space, the
        /// first space is removed, and the result is trimmed.
        /// </summary>
        private string GetTextContent(UIElement elem, Boolean truncate)
        {
            string text = "";
            var browseProc = new VisitElement(de =>
            {
                TextBlock textBlock = de as TextBlock;
                if (textBlock != null && !string.IsNullOrEmpty(textBlock.Text))
                {
                    text += " ";
                    text += textBlock.Text;
                }

                return true;
            });

            BrowseHierarchy(elem, browseProc);
            if (!string.IsNullOrEmpty(text))
                text = text.Remove(0, 1);
            text = text.Trim();

            // Text longer than 64 characters keeps its first 63 and gains "*", so 100 characters
            // become 64.
            if (truncate && text.Length > 64)
                text = text.Substring(0, 63) + "*";

            return text;
        }

        /// <summary>
        /// Returns the element's existing ID and adds one reference, or issues the next number with
        /// a count of 1 and records it in both maps. Repeated lookups of one element therefore give
        /// the same ID, and each lookup needs a matching release.
        /// </summary>
        private long GetElemID(UIElement elem)
        {
            IDRefCount elemRefID;
            if (elemToIdMap.TryGetValue(elem, out elemRefID))
            {
                elemRefID.refCount++;
                return elemRefID.id;
            }

            long resultId = lastElemeID;
            elemToIdMap.Add(elem, new IDRefCount(resultId));
            idToElemMap.Add(resultId, elem);
            lastElemeID++;

            return resultId;
        }

        /// <summary>
        /// Returns null for unknown or released IDs.
        /// </summary>
        private UIElement GetElementByID(long elemID)
        {
            UIElement elem;
            if (idToElemMap.TryGetValue(elemID, out elem))
            {
                return elem;
            }

            return null;
        }

        /// <summary>
        /// Returns the hit from the first popup that has one, so earlier popups in the list take
        /// precedence.
        /// </summary>
        UIElement HitTestPopupElem(Point pt, ElementPurpose elementPurpose)
        {
            // Reminder: all elements inside open Popup's ar l expanded on a separate tree, not related to normal Children element
            foreach (Popup popup in VisualTreeHelper.GetOpenPopups())
            {
                UIElement popupChild = HitTest(popup, pt, elementPurpose);
                if (popupChild != null)
                    return popupChild;
            }
            return null;
        }

        /// <summary>
        /// Chooses one element among those under the point within parent. The first visible,
        /// hit-testable element whose exact type is listed for the purpose wins at once. Otherwise
        /// the one with the smallest nonzero rendered area wins, and failing that the first hit of
        /// any kind.
        /// </summary>
        UIElement HitTest(UIElement parent, Point pt, ElementPurpose elementPurpose)
        {
            IEnumerable<UIElement> hitElems = VisualTreeHelper.FindElementsInHostCoordinates(pt, parent);
            double lastAreaSize = 1000000000;
            UIElement resultElem = null;
            foreach (var item in hitElems)
            {
                 if (item.IsHitTestVisible &&
                        item.Visibility == Visibility.Visible)
                {
                    if (StopHitTest(item,  elementPurpose))
                    {
                        resultElem = item;
                        break;
                    }

                    // For example, hits of 800 by 600 and 100 by 20 pick the second. An area of
                    // 1e9 or more never wins by size, because the bound starts at that value.
                    double areaSize = item.RenderSize.Width * item.RenderSize.Height;
                    if (areaSize > 0 && lastAreaSize > areaSize)
                    {
                        lastAreaSize = areaSize;
                        resultElem = item;
                    }
                }
            }

            // Fall back to the first hit element
            if (resultElem == null)
            {
                // The hit list is enumerated again from its start; the result stays null when
                // nothing was hit.
                var tmpEnumerator = hitElems.GetEnumerator();
                tmpEnumerator.Reset();
                if (tmpEnumerator.MoveNext())
                {
                    resultElem = tmpEnumerator.Current;
                }
            }

            return resultElem;
        }

        /// <summary>
        /// Compares the full type name, namespace included, with the listed names, so a subclass of
        /// a listed control does not match.
        /// </summary>
        private bool StopHitTest(UIElement e, ElementPurpose elementPurpose)
        {
            string elemType = e.GetType().ToString();
            foreach (var controlType in GetUiControlsSet(elementPurpose))
            {
                if (elemType.Equals(controlType))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// For example, "System.Windows.Controls.Button" becomes "Button"; a name without a dot is
        /// kept whole.
        /// </summary>
        private string GetElemType(UIElement elem)
        {
            string elemType = elem.GetType().ToString();

            // cut namespace
            int pos = elemType.LastIndexOf('.');
            if (pos != -1)
            {
                elemType = elemType.Substring(pos + 1);
            }
            return elemType;
        }

        /// <summary>
        /// Writes to the browser console when console.log exists and otherwise does nothing. Each
        /// line starts with the local time in the universal sortable pattern, then the category and
        /// the message.
        /// </summary>
        static public void WriteMessageToDebugConsole(string category, string message)
        {
            HtmlWindow window = HtmlPage.Window;

            if ((bool)window.Eval("'undefined' != typeof(console)  &&  'undefined' != typeof(console.log)"))
            {
                // The first call defines a global sllog function, through execScript where the
                // browser has it and through indirect eval otherwise, so that it lands in global
                // scope.
                if ((bool)window.Eval("'undefined' == typeof(sllog)"))
                {
                    // IE-specific script included to create a valid javascript script for each browser.  
                    //  IE does not support anonymous functions, so we have to wrap it.
                    string loggerFunctionDef = "function sllog(msg) { console.log(msg); }";
                    string wrapperLoggerDef = string.Format(
                        "if(window.execScript) {{ window.execScript('{0}'); }} else {{ eval.call(null, '{0}'); }}",
                        loggerFunctionDef);
                    window.Eval(wrapperLoggerDef);
                }

                // Make sure all calls are performed on correct thread
                DateTime now = System.DateTime.Now;
                string output = string.Format("{0} {1}: {2}", now.ToString("u"), category, message);
                ScriptObject loggerFunc = window.Eval("sllog") as ScriptObject;
                if (loggerFunc != null)
                {
                    var dispatcher = System.Windows.Deployment.Current.Dispatcher;

                    // The script call is posted to the UI dispatcher when made from another
                    // thread, and made directly otherwise.
                    if (!dispatcher.CheckAccess())
                    {
                        dispatcher.BeginInvoke(() =>
                        {
                            loggerFunc.InvokeSelf(new object[] { output });
                        });
                    }
                    else
                    {
                        loggerFunc.InvokeSelf(new object[] { output });
                    }
                }
            }
        }

        /// <summary>
        /// Always logs to an attached debugger at level 0, and also to the browser console when
        /// that is enabled.
        /// </summary>
        static private void DTInfo(String msg)
        {
            Debugger.Log(0, "SLHook: Info: ", msg);
            if (logMessagesToBrowserConsole)
            {
                WriteMessageToDebugConsole("SLHook: Info: ", msg);
            }
        }

        static private void DTError(String msg)
        {
            Debugger.Log(0, "SLHook: ***ERROR: ", msg);
            if (logMessagesToBrowserConsole)
            {
                WriteMessageToDebugConsole("SLHook: ***ERROR: ", msg);
            }
        }

        /// <summary>
        /// Uses reflection to collect the value of every public string field in the two control-set
        /// classes that carries an ElementPurposeAttribute for the given purpose. For example,
        /// SelectItem yields the ComboBox, ListBox and TreeView names from both sets. The query is
        /// lazy, so it runs again for each element that StopHitTest checks.
        /// </summary>
        private IEnumerable<string> GetUiControlsSet(ElementPurpose elementPurpose)
        {
            return
                new[] { typeof(SystemUiControlsSet), typeof(TelerikUiControlsSet) }.SelectMany(
                        controlSource => controlSource.GetFields(),
                        (controlSource, fieldInfo) => new { controlSource, fieldInfo }
                    )
                    .Where(e => e.fieldInfo.FieldType == typeof(string))
                    .SelectMany(
                        e => e.fieldInfo.GetCustomAttributes(typeof(ElementPurposeAttribute), false) as ElementPurposeAttribute[],
                        (e, attribute) => new { e, attribute }
                    )
                    .Where(e => e.attribute.ElementPurpose == elementPurpose)
                    .Select(e => e.e.fieldInfo.GetValue(null) as string);
        }

        /// <summary>
        /// Tags a control name with a purpose it serves in hit testing; one field can carry several
        /// tags.
        /// </summary>
        [AttributeUsageAttribute(AttributeTargets.Field, AllowMultiple = true)]
        private class ElementPurposeAttribute : System.Attribute
        {
            public ElementPurposeAttribute(ElementPurpose elementPurpose)
            {
                this.ElementPurpose = elementPurpose;
            }

            public ElementPurpose ElementPurpose { get; private set; }
        }

        /// <summary>
        /// Predicate that OnFindCollection uses to test one element against the search criteria.
        /// </summary>
        private delegate bool CheckElement(UIElement e);

        /// <summary>
        /// Purpose code sent with a hit-test request; it selects which listed control types end the
        /// hit test early. GetText and WindowOnly tag no field, so for them only the smallest-area
        /// rule applies.
        /// </summary>
        private enum ElementPurpose
        {
            Default = 0,
            GetText = 1,
            WindowOnly = 2,
            SelectItem = 3,
        }

        /// <summary>
        /// Full type names of standard controls that end a hit test for the purposes they are
        /// tagged with.
        /// </summary>
        private class SystemUiControlsSet
        {
            [ElementPurposeAttribute(ElementPurpose.Default)]
            public const string Button = "System.Windows.Controls.Button";

            [ElementPurposeAttribute(ElementPurpose.Default)]
            public const string CheckBox = "System.Windows.Controls.CheckBox";

            [ElementPurposeAttribute(ElementPurpose.Default)]
            [ElementPurposeAttribute(ElementPurpose.SelectItem)]
            public const string ComboBox = "System.Windows.Controls.ComboBox";

            [ElementPurposeAttribute(ElementPurpose.Default)]
            public const string HyperlinkButton = "System.Windows.Controls.HyperlinkButton";

            [ElementPurposeAttribute(ElementPurpose.SelectItem)]
            public const string ListBox = "System.Windows.Controls.ListBox";

            [ElementPurposeAttribute(ElementPurpose.Default)]
            public const string ListBoxItem = "System.Windows.Controls.ListBoxItem";

            [ElementPurposeAttribute(ElementPurpose.Default)]
            public const string PasswordBox = "System.Windows.Controls.PasswordBox";

            [ElementPurposeAttribute(ElementPurpose.Default)]
            public const string RadioButton = "System.Windows.Controls.RadioButton";

            [ElementPurposeAttribute(ElementPurpose.Default)]
            public const string RichTextBox = "System.Windows.Controls.RichTextBox";

            [ElementPurposeAttribute(ElementPurpose.Default)]
            public const string TextBox = "System.Windows.Controls.TextBox";

            [ElementPurposeAttribute(ElementPurpose.Default)]
            public const string TextSearch = "System.Windows.Controls.TextSearch";

            [ElementPurposeAttribute(ElementPurpose.Default)]
            public const string DatePickerTextBox = "System.Windows.Controls.Primitives.DatePickerTextBox";

            [ElementPurposeAttribute(ElementPurpose.Default)]
            [ElementPurposeAttribute(ElementPurpose.SelectItem)]
            public const string TreeView = "System.Windows.Controls.TreeView";
        }

        /// <summary>
        /// Full type names of third-party combo, list and tree controls; they end a hit test only
        /// for SelectItem.
        /// </summary>
        private class TelerikUiControlsSet
        {
            [ElementPurposeAttribute(ElementPurpose.SelectItem)]
            public const string ComboBox = "Telerik.Windows.Controls.RadComboBox";

            [ElementPurposeAttribute(ElementPurpose.SelectItem)]
            public const string ListBox = "Telerik.Windows.Controls.RadListBox";

            [ElementPurposeAttribute(ElementPurpose.SelectItem)]
            public const string TreeView = "Telerik.Windows.Controls.RadTreeView";
        }
        #endregion
    }
}
