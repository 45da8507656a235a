/*
 * Reads a JSON parameter string into a process id and a console-logging flag, then reports both to
 * the debugger log. The constructor must run defaults first, then parsing, so that any key that is
 * absent or unparsable keeps its default of 0 or false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Diagnostics;
using UiPathSLHook;

namespace SLHook {
    class Parameters {
        private static readonly String PID_PARAM = "Pid";
        private static readonly String ENABLECONSOLELOGGING_PARAM = "EnableConsoleLogging";

        private String parameters;
        public Int32 Pid {
            get;
            private set;
        }

        public Boolean EnableConsoleLogging {
            get;
            private set;
        }

        public Parameters(String parameters) {
            this.parameters = parameters;
            InitDefaultParameters();
            ParseParameters();
            DumpAll();
        }

        private void InitDefaultParameters() {
            Pid = 0;
            EnableConsoleLogging = false;
        }

        private void ParseParameters() {
            try {
                IDictionary<String, object> jsonObj = (IDictionary<String, object>)SimpleJson.DeserializeObject(parameters);
                if (jsonObj.ContainsKey(PID_PARAM)) {
                    // The boxed number has to be unboxed as Int64 before it can be narrowed to
                    // Int32.
                    Pid = (Int32)(Int64)jsonObj[PID_PARAM];
                }
                if (jsonObj.ContainsKey(ENABLECONSOLELOGGING_PARAM)) {
                    EnableConsoleLogging = (Boolean)jsonObj[ENABLECONSOLELOGGING_PARAM];
                }
            } catch (Exception) {
                return;
            }
        }

        private void DumpAll() {
            DumpOne(PID_PARAM, Pid);
            DumpOne(ENABLECONSOLELOGGING_PARAM, EnableConsoleLogging);
        }

        private void DumpOne<T>(String name, T value) {
            // Debugger.Log writes only when a debugger is attached.
            Debugger.Log(0, "SLHook: Info: ", name + ": " + value);
        }
    }
}
