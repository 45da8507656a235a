// Stand-in for Silverlight's System.Windows.Browser: the page's script runs in a JavaScript engine
// (Jint), whose global object is `window` and whose console.log writes to standard error.
using System;
using Jint;
using Jint.Native;

namespace System.Windows.Browser
{
    public static class HtmlPage
    {
        private static readonly HtmlElement plugin = new HtmlElement();
        private static HtmlWindow window;

        public static HtmlWindow Window
        {
            get
            {
                if (window == null)
                    window = new HtmlWindow(new Engine());
                return window;
            }
        }

        public static HtmlElement Plugin
        {
            get { return plugin; }
        }
    }

    public class ScriptObject
    {
        internal readonly Engine Engine;
        private readonly JsValue value;

        internal ScriptObject(Engine engine, JsValue value)
        {
            Engine = engine;
            this.value = value;
        }

        public object InvokeSelf(params object[] args)
        {
            return ToClr(Engine.Invoke(value, args));
        }

        // A boolean comes back as Boolean, a string as String, a number as double, an object or a
        // function as a ScriptObject.
        internal object ToClr(JsValue result)
        {
            if (result.IsBoolean())
                return result.AsBoolean();
            if (result.IsString())
                return result.AsString();
            if (result.IsNumber())
                return result.AsNumber();
            if (result.IsObject())
                return new ScriptObject(Engine, result);
            return null;
        }
    }

    public class HtmlWindow : ScriptObject
    {
        internal HtmlWindow(Engine engine) : base(engine, engine.Global)
        {
            engine.SetValue("window", engine.Global);
            engine.Execute("var console = {};");
            engine.GetValue("console").AsObject().Set("log", JsValue.FromObject(engine, new Action<String>(Console.Error.WriteLine)));
        }

        public object Eval(String code)
        {
            return ToClr(Engine.Evaluate(code));
        }
    }

    // The plug-in's element on the page; the stand-in has no browser focus to give it.
    public class HtmlElement
    {
        public void Focus()
        {
        }
    }
}
