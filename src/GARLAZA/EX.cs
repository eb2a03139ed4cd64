/*
 * Builds exceptions that carry the failing method, class, line number, a Class.Method call path
 * and an error code. There are two routes. Error(string...) captures the current stack and always
 * ends by throwing the new EX. Error(Exception...) flattens an existing exception and its inner
 * exceptions into one EX and returns it. Both routes take Func, Line and Path only from frames
 * with file line numbers. Both also look for an Entrance class from the same fixed list of four
 * names. GetJson turns the collected fields into a JObject.
 */
namespace GARLAZA
{
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Reflection;
    using System.Runtime.CompilerServices;

    public class EX : ApplicationException
    {
        public string EX_ID { get; set; }

        /// <summary>
        /// Starts as a generated key from the constructor; both Error factories overwrite it with
        /// an explicit error code, "1" by default.
        /// </summary>
        public string Code { get; set; }

        public string Content { get; set; }

        public string Func { get; set; }

        public string Nickname { get; set; }

        public string FuncClass { get; set; }

        /// <summary>
        /// Name of one of the four listed entry classes found on the stack; stays null when none of
        /// them appears.
        /// </summary>
        public string Entrance { get; set; }

        public string Type { get; set; }

        public string ExName { get; set; }

        public string Guess { get; set; }

        public string Solution { get; set; }

        /// <summary>
        /// Every constructor and Error factory here sets it to 0, and GetJson does not write it.
        /// </summary>
        public int Level { get; set; }

        public int Line { get; set; }

        /// <summary>
        /// Class.Method entries from line-numbered frames; the constructors start it empty so the
        /// factories can append or replace it.
        /// </summary>
        public List<string> Path { get; set; }

        /// <summary>
        /// Used by GetJson as ESource only when the base Exception.Source is null.
        /// </summary>
        public string eSource { get; set; }

        public bool ShowErrorInfo { get; set; }

        public string Group { get; set; }   


        /// <summary>
        /// Message goes to the base ApplicationException; Code starts as a 20-character random key
        /// from Helper.
        /// </summary>
        public EX(string message) : base(message)
        {
            this.Code = Helper.GetSingleUniqueKey(false);
            this.Level = 0;
            this.Path = new List<string>();
            this.ShowErrorInfo = true;
        }

        /// <summary>
        /// Code here is a GUID in "N" format uppercased, 32 hex characters, and Message is the base
        /// default.
        /// </summary>
        public EX()
        {
            this.Code = Guid.NewGuid().ToString("N").ToUpper();
            this.Level = 0;
            this.Path = new List<string>();
            this.ShowErrorInfo = true;
        }

        /// <summary>
        /// Guard form: throws through the other overload when result is true and returns null when
        /// it is false.
        /// </summary>
        public static EX Error(bool result, string msg, string errcode = "1", string exStr = null, string nickname = null, string group = null, bool showErrorInfo = true)
        {
            if (result)
                return Error(msg, errcode, exStr, nickname, group, showErrorInfo);
            else
                return null;
        }

        /// <summary>
        /// Never returns normally: it fills in caller details from the live stack and then throws
        /// the EX it built.
        /// </summary>
        public static EX Error(string msg, string errcode = "1", string exStr = null, string nickname = null, string group = null, bool showErrorInfo = true)
        {
            EX ex = new EX(msg);
            ex.Code = errcode;
            ex.Content = msg;
            List<string> ClassList = new List<string>
            {
                "Api",
                "JsonModelHandler",
                "WechatHandler",
                "AlipayHandler"
            };
            // Captures the current thread's stack with file information; the first frames belong
            // to Error itself.
            StackTrace stackTrace = new StackTrace(true);
            StackFrame[] sfArr = stackTrace.GetFrames();
            bool onlyOnce = false;
            for (int i = 0; i < sfArr.Length; i++)
            {
                int line = sfArr[i].GetFileLineNumber();
                // Frames without line numbers, such as framework code without debug symbols, are
                // skipped entirely, even for Entrance and Path.
                if (line != 0)
                {
                    MethodBase mb = sfArr[i].GetMethod();
                    // Skipping EX's own Error frames makes the first kept frame the caller, which
                    // then supplies Func, FuncClass and Line.
                    if (mb.Name.Equals("Error") && mb.ReflectedType == typeof(EX))
                        continue;

                    if (!onlyOnce)
                    {
                        ex.Func = mb.Name;
                        ex.FuncClass = mb.ReflectedType.Name;
                        ex.Line = line;
                        onlyOnce = true;
                    }
                    // Frames run from innermost to outermost, so each match overwrites the last
                    // and the outermost listed class wins: with Api calling JsonModelHandler
                    // calling Service, Entrance ends as "Api".
                    if (ClassList.Contains(mb.ReflectedType.Name))
                    {
                        ex.Entrance = mb.ReflectedType.Name;
                    }
                    ex.Path.Add(mb.ReflectedType.Name + "." + mb.Name);
                }
            }
            ex.Type = "none";
            // A null or blank exStr becomes ""; longer text is cut to its first 2000 characters.
            ex.ExName = exStr.SubstringEx(0, 2000);
            ex.Nickname = nickname;
            ex.Group = group;
            ex.Level = 0;
            ex.ShowErrorInfo = showErrorInfo;
            throw ex;
        }

        public static EX Error(Exception ex)
        {
            return Error(ex, null);
        }

        /// <summary>
        /// Walks the whole InnerException chain. Func, FuncClass and Line come from the deepest
        /// exception that has a line-numbered frame. Content, and Message when no friendly text is
        /// given, come from the innermost exception.
        /// </summary>
        public static EX Error(Exception ex, string friendlyMessage)
        {
            List<string> exPath = new List<string>();
            string funcName = "";
            string classname = "";
            int line = 0;
            string exMessage = null;
            Exception refer = ex;
            Exception exFlag2 = null;
            do
            {
                exFlag2 = refer;
                exMessage = refer.Message;
                StackTrace stackTrace = new StackTrace(refer, true);
                StackFrame[] sfArr = stackTrace.GetFrames();
                bool onlyOnce = false;
                List<string> debugPath = new List<string>();
                for (int i = 0; i < sfArr.Length; i++)
                {
                    int l = sfArr[i].GetFileLineNumber();
                    if (l != 0)
                    {
                        MethodBase mb = sfArr[i].GetMethod();

                        if (!onlyOnce)
                        {
                            funcName = mb.Name;
                            classname = mb.ReflectedType.Name;
                            onlyOnce = true;
                            line = l;
                        }
                        debugPath.Add(mb.ReflectedType.Name + "." + mb.Name);
                    }
                }
                // Each deeper exception's frames go in front. Outer frames [a1,a2] and inner
                // frames [b1,b2] give [b1,b2,a1,a2], so Path starts at the original throw point.
                exPath.InsertRange(0, debugPath);
                refer = refer.InnerException;
            }
            while (refer != null);

            // A null or whitespace friendlyMessage falls back to the innermost exception's
            // message.
            EX result = new EX(friendlyMessage.IfEmpty(exMessage));
            result.Path = exPath;
            result.Func = funcName;
            result.FuncClass = classname;
            // exFlag2 ends as the innermost exception; an "ErrCode" entry in its Data sets Code,
            // otherwise "1".
            result.Code = exFlag2.Data.Contains("ErrCode") ? exFlag2.Data["ErrCode"].ToString() : "1";
            result.Content = exMessage;
            result.Line = line;
            List<string> ClassList = new List<string>
            {
                "Api",
                "JsonModelHandler",
                "WechatHandler",
                "AlipayHandler"
            };
            // Entrance uses a second trace of the outer exception only, without file information,
            // so frames lacking line numbers still count here.
            StackTrace stackTrace2 = new StackTrace(ex);
            StackFrame[] sfArray = stackTrace2.GetFrames();
            for (int j = 0; j < sfArray.Length; j++)
            {
                MethodBase mb = sfArray[j].GetMethod();
                if (mb != null && mb.ReflectedType != null)
                {
                    string str = mb.ReflectedType.Name;
                    // An IL offset of -1 means the offset is unknown; such frames are not matched.
                    if (-1 == sfArray[j].GetILOffset())
                    {
                        continue;
                    }
                    // Unlike Error(string...), the first match from the innermost end wins and the
                    // loop stops.
                    if (ClassList.Contains(str))
                    {
                        result.Entrance = str;
                        break;
                    }
                }
            }
            // Type is the outer exception's type name, while Content holds the innermost message.
            result.Type = ex.GetType().Name;
            result.Level = 0;
            return result;
        }

        /// <summary>
        /// Follows InnerException links to the end; an exception with no inner one is returned as
        /// is.
        /// </summary>
        public static Exception GetException(Exception ex)
        {
            Exception ret = ex;
            while (ret.InnerException != null)
            {
                ret = ret.InnerException;
            }
            return ret;
        }

        /// <summary>
        /// Level and ShowErrorInfo are not written. Path goes through Transform.ObjectToJson rather
        /// than being added as a JArray.
        /// </summary>
        public JObject GetJson()
        {
            JObject jObject = new JObject();
            jObject["Code"] = this.Code;
            jObject["Content"] = this.Content;
            jObject["Func"] = this.Func;
            jObject["Nickname"] = this.Nickname;
            jObject["FuncClass"] = this.FuncClass;
            jObject["Type"] = this.Type;
            jObject["ExName"] = this.ExName;
            jObject["Guess"] = this.Guess;
            jObject["Solution"] = this.Solution;
            jObject["Entrance"] = Entrance;
            jObject["ESource"] = Source ?? eSource;
            jObject["Group"] = this.Group;
            jObject["Line"] = this.Line;
            jObject["Path"] = GARLAZA.Transform.Transform.ObjectToJson(this.Path);
            jObject["EX_ID"] = this.EX_ID;
            return jObject;
        }
    }
}
