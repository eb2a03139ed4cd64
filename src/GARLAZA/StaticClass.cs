/*
 * Attaches a user-facing message to an exception through its Data dictionary, as an extension
 * method that returns the same exception so it can be thrown directly.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Management;
using System.ServiceModel;

using static System.Net.Mime.MediaTypeNames;

using System.ServiceModel.Description;
using System.Net.NetworkInformation;
using Newtonsoft.Json;
using System.Web;

namespace GARLAZA
{
    /// <summary>
    /// 常用的一些工具函数
    /// </summary>
    public static class StaticClass
    {
        /// <summary>
        /// 对异常进行额外包装，在外层显示友好的报错消息
        /// </summary>
        /// <param name="ex"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public static Exception DsFriendlyMsg(this Exception ex, string msg)
        {
            // An existing message is kept, so the first message attached wins.
            if (!ex.Data.Contains("FriendlyMsg"))
            {
                ex.Data.Add("FriendlyMsg", msg);
            }
            return ex;
        }
    }



}
