/*
 * Lets a page from one fixed origin write text to the Windows clipboard through the WebView
 * message bridge. Script injects JavaScript that replaces navigator.clipboard.writeText with a
 * function that posts a write request. Handle checks each incoming message with TryRequest, sets
 * the clipboard, and replies with the same id so the script can settle the matching promise.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace BraroLin
{
	internal static class CabinetClipboard
	{
		internal const string Origin = "https://account.example";
		internal const int MaxTextLength = 65536;

		/// <summary>
		/// Accepts only an absolute https URI with this host (compared ignoring case), the default
		/// port and no user info. Unparsable input yields false.
		/// </summary>
		internal static bool IsTrustedSource(string source)
		{
			Uri uri;
			return Uri.TryCreate(source, UriKind.Absolute, out uri)
				&& uri.Scheme == "https"
				&& uri.Host.Equals("account.example", StringComparison.OrdinalIgnoreCase)
				&& uri.IsDefaultPort && string.IsNullOrEmpty(uri.UserInfo);
		}

		internal static bool TryRequest(string source, string json, out string id, out string text)
		{
			id = null; text = null;
			if (!IsTrustedSource(source) || string.IsNullOrEmpty(json) || json.Length > 394240)
				return false;
			try
			{
				var data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
				object type, rawId, rawText;
				// A number or null id, or a missing text, fails the is-string test.
				if (data == null || !data.TryGetValue("type", out type) || !object.Equals(type, "lanvilin:clipboard-write")
					|| !data.TryGetValue("id", out rawId) || !(rawId is string) || !data.TryGetValue("text", out rawText) || !(rawText is string))
					return false;
				id = (string)rawId; text = (string)rawText;
				// Accepts an id of 1 to 128 characters and text of 1 to MaxTextLength characters,
				// so empty text returns false even in well-formed JSON.
				return id.Length > 0 && id.Length <= 128 && text.Length > 0 && text.Length <= MaxTextLength;
			}
			catch { return false; }
		}

		internal static bool Handle(string source, string json, Action<string> reply)
		{
			string id, text;
			// Rejected messages return false without calling reply, so no result is posted for
			// them.
			if (!TryRequest(source, json, out id, out text)) return false;
			bool done = false;
			// A clipboard failure, such as another process holding it open, becomes ok false, and
			// the script rejects that promise.
			try { Clipboard.SetText(text); done = true; }
			catch { }
			reply(new JavaScriptSerializer().Serialize(new { type = "lanvilin:clipboard-result", id = id, ok = done }));
			return true;
		}

		internal static string Script()
		{
			// The script exits on any other origin, when the bridge is absent, or when its global
			// flag is already set. Each request gets a unique id, and its pending entry is removed
			// by the reply or by an eight-second timeout, whichever comes first.
			return @"(function(){
if(location.origin!=='" + Origin + @"'||!window.chrome||!window.chrome.webview||window.__smClipboardBridge)return;
var bridge=window.chrome.webview,pending=new Map(),sequence=0;
function writeText(text){return new Promise(function(resolve,reject){
if(typeof text!=='string'||!text.length||text.length>" + MaxTextLength + @"){reject(new Error('Invalid clipboard text'));return;}
var id='copy-'+Date.now()+'-'+(++sequence);
var timer=setTimeout(function(){pending.delete(id);reject(new Error('Clipboard request timed out'));},8000);
pending.set(id,{resolve:resolve,reject:reject,timer:timer});
try{bridge.postMessage({type:'lanvilin:clipboard-write',id:id,text:text});}catch(e){clearTimeout(timer);pending.delete(id);reject(e);}
});}
bridge.addEventListener('message',function(event){var data=event.data;if(!data||data.type!=='lanvilin:clipboard-result')return;var item=pending.get(data.id);if(!item)return;pending.delete(data.id);clearTimeout(item.timer);if(data.ok===true)item.resolve();else item.reject(new Error('Clipboard is busy'));});
try{if(!navigator.clipboard)return;Object.defineProperty(navigator.clipboard,'writeText',{configurable:true,value:writeText});window.__smClipboardBridge=true;}catch(e){}
})();";
		}
	}
}
