/*
 * Serves one fixed block of client script as an HTTP handler: a $(id) lookup that returns null for
 * a missing element, and Trim, LTrim and RTrim added to String.prototype, each built from
 * regular-expression replaces.
 */
using System;
using System.Web;
using Talravan.Net;

namespace Talravan.Web.JavaScript
{
    internal class Global : IHttpHandler
    {
        #region IHttpHandler 成员

        public void ProcessRequest(HttpContext context)
        {
            context.Response.Write(
@"

//根据ID得到对象
function $(id)
{
    var rtnVal=document.getElementById(id);
	if(rtnVal && rtnVal!='undefined' && rtnVal!=null)
	{
		return rtnVal;
	}
	else
	{
		return null;
	}
}
//字符串 空白清理
String.prototype.Trim = function()            
{
	return this.replace(/(^\s*)|(\s*$)/g, """");
}

String.prototype.LTrim = function()
{
	return this.replace(/(^\s*)/g, """");
}

String.prototype.RTrim = function()
{
	return this.replace(/(\s*$)/g, """");
}
//字符串 空白清理


"
);
        }

        public bool IsReusable
        {
            // The handler keeps no per-request state, so one instance can serve many requests.
            get { return true; }
        }

        #endregion
    }

}
