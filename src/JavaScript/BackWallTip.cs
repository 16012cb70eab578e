/*
 * Generates JavaScript snippets, as strings, that add one tip box to a page, fill it with text,
 * show it and hide it. Init must run first, because it writes the div and spans whose ids SetText,
 * Show and Hide look up. Init, SetText and Show remove CRLF pairs from their output.
 */
using System;
using System.Web;
using System.Text;
namespace Talravan.Web.JavaScript
{
    /// <summary>
    /// 为一个html页面添加提示框
    /// </summary>
    public class BackWallTip
    {
        /// <summary>
        /// Uses document.writeln, so the script only works while the page is still being parsed.
        /// The outer div starts with display none, and its text span is what SetText later fills.
        /// </summary>
        public string Init()
        {
            StringBuilder strjs = new StringBuilder();

            strjs.Append(@"

document.writeln(""    <div id=\""talravan_backwalltip\""  style=\""display: none; position: absolute; top: 40%; left: 35%; width: 30%; height: 30%;background-color: #999999; z-index:2001;   border: 2px solid #849BCA;  \""><div style=\""width: 100%; height: 30px;background-color: #0066CC;color:#FFFFFF;font-size:24px; z-index:2001;font-weight: bold;     \""><span id=\""talravan_backwalltiphead\"">提示</span></div><div style=\""width: 100%; z-index:2001;     \""><span id=\""talravan_backwalltiptext\"">提示文本</span></div></div>"");
");

            return strjs.ToString().Replace("\r\n", "");
        }
        public string SetText(string text)
        {
            StringBuilder strjs = new StringBuilder();
            // The text is HTML-encoded first and then JavaScript-string-encoded. Markup therefore
            // shows as literal characters, and quotes cannot end the double-quoted literal. If
            // Init's span is missing, an alert fires instead.
            strjs.Append(@"
var bwtt= document.getElementById(""talravan_backwalltiptext"");
    if(bwtt==null)
    {
alert('null');
    }
    else
    {
    bwtt.innerHTML=""" + HttpUtility.JavaScriptStringEncode(System.Net.WebUtility.HtmlEncode(text)) + @""";
    }


");
            return strjs.ToString().Replace("\r\n", "");
        }
        public string Show(string text)
        {
            // The show snippet comes before the text snippet, and both are joined into one script
            // string.
            return Show() +
                   SetText(text);
        }

        public string Show()
        {
            StringBuilder strjs = new StringBuilder();


            // After the box is made visible, the body and documentElement client heights are
            // compared to pick which element holds the scroll offset. Top is then set to scrollTop
            // plus a third of the visible height. For example, 600 scrolled with 900 visible gives
            // 900px.
            strjs.Append(@"
var bw= document.getElementById(""talravan_backwalltip"");





    if(bw==null)
    {

    }
    else
    {
    bw.style.display='block';
    }

 var h1 = document.body.clientHeight;
 var h2 = document.documentElement.clientHeight;
 var isXhtml = (h2<=h1&&h2!=0)?true:false; 
 var htmlbody = isXhtml?document.documentElement:document.body;
 document.getElementById('talravan_backwalltip').style.top=htmlbody.scrollTop+htmlbody.clientHeight/3+'px';


");
            return strjs.ToString().Replace("\r\n", "");
        }

        public string Hide()
        {
            StringBuilder strjs = new StringBuilder();

            strjs.Append(@"

 var bw= document.getElementById(""talravan_backwalltip"");
    if(bw==null)
    {

    }
    else
    {
    bw.style.display='none';
    }


");


            return strjs.ToString();

        }
    }
}
