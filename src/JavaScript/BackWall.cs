/*
 * Builds script strings for a dark overlay on an HTML page. Init's script writes a hidden,
 * absolutely positioned black div with id talravan_backwall at 80% opacity. Show and Hide look up
 * that div and set its display to block or none. Init's script must run first, because Show and
 * Hide do nothing when the div is absent.
 */
using System;
using System.Web;
using System.Text;
using Talravan;

namespace Talravan.Web.JavaScript
{
    /// <summary>
    /// 为一个html页面添加透明墙
    /// </summary>
    public class BackWall
    {
        /// <summary>
        /// 初始化
        /// </summary>
        /// <returns>js字符串</returns>
        public string Init()
        {
            StringBuilder strjs = new StringBuilder();

            strjs.Append(@"


document.writeln(""<div id=\""talravan_backwall\""  style=\""display: none; position: absolute; top: 0%; left: 0%; width: 100%; height: 1000px;background-color: black; z-index:1001;  opacity:.80; filter: alpha(opacity=80); \""></div>"");
 
var bw= document.getElementById(""talravan_backwall"");







");

            // Removing the line breaks leaves one line of script, and each statement still ends
            // with a semicolon or brace.
            return strjs.ToString().Replace("\r\n", "");
        }

        /// <summary>
        /// 得到显示的js
        /// </summary>
        public string Show()
        {
            StringBuilder strjs = new StringBuilder();

            strjs.Append(@"
var bw= document.getElementById(""talravan_backwall"");
    if(bw==null)
    {

    }
    else
    {


    bw.style.display='block';
    


}



");

            return strjs.ToString().Replace("\r\n", "");
        }


        /// <summary>
        /// 得到隐藏的js
        /// </summary>
        public string Hide()
        {
            StringBuilder strjs = new StringBuilder();

            strjs.Append(@"

 var bw= document.getElementById(""talravan_backwall"");
    if(bw==null)
    {

    }
    else
    {
    bw.style.display='none';
    }


");


            // Unlike Init and Show, this method keeps its line breaks.
            return strjs.ToString();

        }
    }
}
