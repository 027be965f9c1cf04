/*
 * Receives JSON messages from the WebView2 page, runs the matching native handler and posts a
 * reply carrying the message's id. HandleWebMessage first lets CabinetClipboard take the message,
 * then drops anything not from an app host or not deserializable. It looks the command up in the
 * static NativeCommands table only to pick a thread: BeginInvoke for UI entries, Task.Run for pool
 * entries and unknown names. On that thread NativeReply looks the command up again, runs the
 * handler with the form and payload, and turns the result or exception into the reply that
 * SendNativeResponseSafe sends.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace BraroLin {
    internal sealed partial class LanvilinForm : Form {
        /// <summary>
        /// One command the page may send: the handler it runs and whether that handler needs the
        /// UI thread (window, dialog, clipboard and tray work).
        /// </summary>
        internal sealed class NativeCommand {
            /// <summary>
            /// Read only by HandleWebMessage, where true queues the reply work with BeginInvoke and
            /// false hands it to Task.Run.
            /// </summary>
            internal readonly bool OnUiThread;
            /// <summary>
            /// Receives the form and the payload dictionary, which is null when the message had no
            /// payload or its payload was not a JSON object; the returned value becomes the reply's
            /// result, and a thrown exception becomes an error reply.
            /// </summary>
            internal readonly Func<LanvilinForm, Dictionary<string, object>, object> Run;

            internal NativeCommand(bool onUiThread, Func<LanvilinForm, Dictionary<string, object>, object> run) {
                OnUiThread = onUiThread;
                Run = run;
            }
        }

        /// <summary>
        /// Shorthand used in the table for entries whose handler must run on the form's thread.
        /// </summary>
        static NativeCommand Ui(Func<LanvilinForm, Dictionary<string, object>, object> run) {
            return new NativeCommand(true, run);
        }

        /// <summary>
        /// Shorthand for entries whose handler runs on a thread-pool thread, off the form's message
        /// loop.
        /// </summary>
        static NativeCommand Pool(Func<LanvilinForm, Dictionary<string, object>, object> run) {
            return new NativeCommand(false, run);
        }

        /// <summary>
        /// Every command the page can send, by the snake_case name the handlers log under
        /// (set_window_mode, probe_latency, oauth_login, ...). Core, network, file and process work
        /// runs on the pool so the window never waits on it.
        /// </summary>
        internal static readonly Dictionary<string, NativeCommand> NativeCommands =
            new Dictionary<string, NativeCommand>(StringComparer.Ordinal) {
            // Window and layout.
            { "toggle_maximize_window", Ui((f, p) => f.ToggleMaximizeWindow()) },
            { "close_window", Ui((f, p) => f.CloseWindow()) },
            { "minimize_window", Ui((f, p) => f.MinimizeWindow()) },
            { "set_window_mode", Ui((f, p) => f.SetWindowMode(p)) },
            { "prepare_window_mode", Ui((f, p) => f.PrepareWindowMode()) },
            { "prepare_app_layout", Ui((f, p) => f.PrepareAppLayout()) },
            { "set_app_layout", Ui((f, p) => f.SetAppLayout(p)) },
            { "set_login_height", Ui((f, p) => f.SetLoginHeight(p)) },
            { "clear_window_snapshot", Ui((f, p) => f.ClearWindowSnapshotCommand()) },
            { "begin_window_drag", Ui((f, p) => f.BeginWindowDrag()) },
            { "begin_window_resize", Ui((f, p) => f.BeginWindowResize(p)) },
            { "get_ui_scale", Ui((f, p) => f.GetUiScale()) },
            { "set_ui_scale", Ui((f, p) => f.SetUiScale(p)) },
            { "get_lite_mode", Ui((f, p) => f.GetLiteMode()) },
            { "set_lite_mode", Ui((f, p) => f.SetLiteMode(p)) },
            { "set_background_render", Ui((f, p) => f.SetBackgroundRender(p)) },
            { "mark_ui_ready", Ui((f, p) => f.MarkUiReady()) },
            // Dialogs, clipboard, shell and restarts.
            { "select_executable_file", Ui((f, p) => f.SelectExecutableFile()) },
            { "read_clipboard_text", Ui((f, p) => f.ReadClipboardText()) },
            { "take_login_handoff", Ui((f, p) => f.TakeLoginHandoff()) },
            { "clear_login_handoff", Ui((f, p) => f.ClearLoginHandoff(p)) },
            { "open_url", Ui((f, p) => f.OpenUrl(p)) },
            { "open_folder", Ui((f, p) => f.OpenFolder(p)) },
            { "oauth_login", Ui((f, p) => f.OAuthLogin(p)) },
            { "restart_as_admin", Ui((f, p) => f.RestartAsAdmin()) },
            { "restart_application", Ui((f, p) => f.RestartApplication()) },
            // Tray.
            { "update_tray_state", Ui((f, p) => f.UpdateTrayState(p)) },
            { "update_tray_profiles", Pool((f, p) => f.UpdateTrayProfiles(p)) },
            { "show_notification", Ui((f, p) => f.ShowNotification(p)) },
            // Core.
            { "start_mihomo", Pool((f, p) => f.StartMihomo(p)) },
            { "reload_mihomo", Pool((f, p) => f.ReloadMihomo(p)) },
            { "stop_mihomo", Pool((f, p) => f.StopMihomo()) },
            { "get_mihomo_status", Pool((f, p) => f.GetMihomoStatus()) },
            // Like ReloadMihomo, the subscription is applied while holding the core gate.
            { "apply_mihomo_subscription", Pool((f, p) => { lock (f.mihomoGate) return f.ApplyMihomoSubscriptionLocked(p); }) },
            { "set_kill_switch", Pool((f, p) => f.SetKillSwitch(p)) },
            { "get_autostart", Pool((f, p) => f.GetAutostart()) },
            { "set_autostart", Pool((f, p) => f.SetAutostart(p)) },
            { "set_app_flags", Pool((f, p) => f.SetAppFlags(p)) },
            { "detect_other_vpns", Pool((f, p) => f.DetectOtherVpnsCommand()) },
            // Traffic, connections and latency.
            { "probe_latency", Pool((f, p) => f.ProbeLatency(p)) },
            { "connections_digest", Pool((f, p) => f.ConnectionsDigest(p)) },
            { "traffic_history", Pool((f, p) => f.TrafficHistory()) },
            { "traffic_totals", Pool((f, p) => f.TrafficTotals()) },
            { "get_public_ip", Pool((f, p) => f.GetPublicIp(p)) },
            // Automatic server selection.
            { "auto_configure", Pool((f, p) => f.AutoConfigure(p)) },
            { "auto_take_telemetry", Pool((f, p) => f.AutoTakeTelemetry()) },
            { "auto_allow_other_countries", Pool((f, p) => f.AutoAllowOtherCountries()) },
            { "auto_prepare_return", Pool((f, p) => f.AutoPrepareReturn(p)) },
            { "auto_bad_press", Pool((f, p) => f.AutoBadPress(p)) },
            // Updates, hosts list, page HTTP and secure store.
            { "check_update", Pool((f, p) => f.CheckUpdate(p)) },
            { "install_update", Pool((f, p) => f.InstallUpdate(p)) },
            { "update_idle_state", Pool((f, p) => f.UpdateIdleState()) },
            { "hosts_offer", Pool((f, p) => f.HostsOffer(p)) },
            { "hosts_refresh", Pool((f, p) => f.HostsRefresh(p)) },
            { "http_request", Pool((f, p) => f.HttpRequest(p)) },
            { "secure_store_set", Pool((f, p) => f.SecureStoreSet(p)) },
            { "secure_store_get", Pool((f, p) => f.SecureStoreGet(p)) },
            { "secure_store_delete", Pool((f, p) => f.SecureStoreDelete(p)) },
            // Device, programs and reports.
            { "get_device_info", Pool((f, p) => f.GetDeviceInfo()) },
            { "get_app_facts", Pool((f, p) => f.GetAppFacts()) },
            { "get_admin_status", Pool((f, p) => f.GetAdminStatus()) },
            { "get_installed_ago", Pool((f, p) => f.GetInstalledAgo()) },
            { "get_running_processes", Pool((f, p) => f.GetRunningProcesses()) },
            { "match_torrent_events", Pool((f, p) => f.MatchTorrentEvents(p)) },
            { "log_torrent_action", Pool((f, p) => f.LogTorrentAction(p)) },
            { "collect_report", Pool((f, p) => f.CollectReport(p)) }
        };

        /// <summary>
        /// The page's messages: <c>{ id, command, payload }</c>, answered through
        /// SendNativeResponseSafe with the same id. Only pages on the app's own hosts may send
        /// commands; the account site's clipboard requests are answered by CabinetClipboard.
        /// </summary>
        private void HandleWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs args) {
            string json;
            string source;
            // Reading the message or its source can throw; such a message is dropped without any
            // reply, since no id is known yet.
            try {
                json = args.WebMessageAsJson;
                source = args.Source;
            } catch {
                return;
            }
            // Checked before the host filter, so the account site's clipboard requests are
            // answered even though that site is not an app host; when Handle returns true nothing
            // else runs.
            if (CabinetClipboard.Handle(source, json, PostWebMessageJson)) {
                return;
            }
            Uri origin;
            // A null or relative source fails TryCreate, leaves origin null and is logged as
            // "unknown".
            if (!Uri.TryCreate(source, UriKind.Absolute, out origin) || !IsLanvilinPageHost(origin.Host)) {
                HostLog("[bridge] message from a foreign page ignored: " + (origin != null ? origin.Host : "unknown"));
                return;
            }
            Dictionary<string, object> message = null;
            try {
                // Malformed JSON is swallowed here and leaves message null.
                message = serializer.Deserialize<Dictionary<string, object>>(json);
            } catch { }
            // With no dictionary there is no id to answer to, so the message is dropped silently.
            if (message == null) {
                return;
            }
            NativeCommand entry;
            // A missing command reads as "", which is not in the table, so entry stays null; this
            // lookup only picks the thread, and NativeReply repeats it.
            NativeCommands.TryGetValue(ReadMessageText(message, "command"), out entry);
            // NativeReply always sets "ok", so the cast holds; a numeric id such as 7 becomes "7",
            // and a null id becomes an empty string through Convert.ToString.
            Action answer = delegate {
                Dictionary<string, object> reply = NativeReply(message);
                bool ok = (bool)reply["ok"];
                SendNativeResponseSafe(Convert.ToString(reply["id"]), ok,
                    ok ? reply["result"] : null, ok ? null : Convert.ToString(reply["error"]));
            };
            // UI commands run once this event has returned, so a dialog they open never nests
            // inside WebView2's event; an unknown command is answered from the pool as well.
            if (entry != null && entry.OnUiThread) {
                // Queued on the form's message loop so the handler starts after this event handler
                // has returned.
                BeginInvoke(answer);
            } else {
                // Pool commands and unknown names run off the UI thread, so their work or error
                // reply never holds up the window.
                Task.Run(answer);
            }
        }

        /// <summary>
        /// Runs the message's command and builds the reply: <c>{ id, ok, result }</c>, or
        /// <c>{ id, ok: false, error }</c> for an unknown command or a handler that threw.
        /// </summary>
        internal Dictionary<string, object> NativeReply(Dictionary<string, object> message) {
            // An absent or null command becomes "", which falls into the unknown-command branch
            // below.
            string command = ReadMessageText(message, "command");
            // The as-cast turns a payload that is an array, string or number into null rather than
            // throwing, so handlers must accept a null payload.
            Dictionary<string, object> payload = message != null && message.ContainsKey("payload")
                ? message["payload"] as Dictionary<string, object>
                : null;
            // The id is echoed as the same object the page sent, so the caller can convert it back
            // to text for the response.
            var reply = new Dictionary<string, object> {
                { "id", message != null && message.ContainsKey("id") ? message["id"] : null }
            };
            NativeCommand entry;
            // An unknown name is logged and answered with ok false, for example "Unknown command:
            // foo", or "Unknown command: " when the command was missing.
            if (!NativeCommands.TryGetValue(command, out entry)) {
                HostLog("[bridge] unknown command: " + command);
                reply["ok"] = false;
                reply["error"] = "Unknown command: " + command;
                return reply;
            }
            try {
                // ok is set only after Run returns, so a throwing handler leaves no result and the
                // catch below marks the reply as failed.
                reply["result"] = entry.Run(this, payload);
                reply["ok"] = true;
            } catch (Exception error) {
                // The same DeepErrorMessage text is written to the log with the exception's type
                // name and sent to the page as the error.
                string text = DeepErrorMessage(error);
                HostLog("[bridge] " + command + " failed: " + error.GetType().Name + ": " + text);
                reply["ok"] = false;
                reply["error"] = text;
            }
            return reply;
        }

        /// <summary>
        /// Returns "" rather than null for a null message, a missing key or a null value, so
        /// callers can pass the result straight to a dictionary lookup; other values such as
        /// numbers are turned into text with Convert.ToString.
        /// </summary>
        private static string ReadMessageText(Dictionary<string, object> message, string key) {
            if (message == null || !message.ContainsKey(key) || message[key] == null) {
                return "";
            }
            return Convert.ToString(message[key]);
        }

        /// <summary>
        /// Used as CabinetClipboard's reply callback; it posts nothing before CoreWebView2 exists,
        /// and any error from posting is swallowed so no reply attempt can throw into the caller.
        /// </summary>
        private void PostWebMessageJson(string json) {
            try {
                if (webView != null && webView.CoreWebView2 != null) {
                    webView.CoreWebView2.PostWebMessageAsJson(json);
                }
            } catch { }
        }
    }
}
