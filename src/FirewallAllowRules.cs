/*
 * Suspends and restores Windows Firewall outbound allow rules through the late-bound
 * HNetCfg.FwPolicy2 COM object, and checks or sets per-profile firewall state. Suspend records
 * each enabled rule's identity hash and count in a state file, then disables the rules. Restore
 * reads that file and re-enables matching rules until the saved counts are reached. The state file
 * also acts as a lock: Suspend refuses to run while it exists, and Restore deletes it only after
 * every rule is back. Rule objects from Rules belong to the caller, who must free them with
 * ReleaseAll.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace BraroLin {
  internal static class FirewallAllowRules {
    internal static object OpenPolicy() {
      return Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true));
    }

    internal static void AssertFirewallEnabled(object policy) {
      // Checks the profile values 1, 2 and 4 one at a time and throws on the first profile that
      // reports the firewall as disabled.
      foreach (var profile in new[] { 1, 2, 4 }) {
        var value = policy.GetType().InvokeMember("FirewallEnabled", BindingFlags.GetProperty, null, policy, new object[] { profile });
        if (!Convert.ToBoolean(value))
          throw new InvalidOperationException("Брандмауэр Windows выключен для одного из профилей сети.");
      }
    }

    /// <summary>
    /// Returns false when every checked profile is enabled, true when one is disabled, and null
    /// when the policy cannot be opened or queried.
    /// </summary>
    internal static bool? IsFirewallOff() {
      object policy = null;
      try {
        policy = OpenPolicy();
        AssertFirewallEnabled(policy);
        return false;
      } catch (InvalidOperationException) {
        return true;
      } catch {
        return null;
      } finally {
        Release(policy);
      }
    }

    internal static void Release(object value) {
      try { if (value != null && Marshal.IsComObject(value)) Marshal.FinalReleaseComObject(value); } catch { }
    }

    static void ReleaseAll(IEnumerable<object> values) {
      if (values == null) return;
      foreach (var value in values) Release(value);
    }

    /// <summary>
    /// Action 0 means block and 1 means allow. Both values are read back after writing, so the
    /// result is true only if the policy really kept them.
    /// </summary>
    internal static bool TrySetDefaultActions(object policy, int profile, bool blockInbound, bool blockOutbound) {
      try {
        var type = policy.GetType();
        type.InvokeMember("DefaultInboundAction", BindingFlags.SetProperty, null, policy, new object[] { profile, blockInbound ? 0 : 1 });
        type.InvokeMember("DefaultOutboundAction", BindingFlags.SetProperty, null, policy, new object[] { profile, blockOutbound ? 0 : 1 });
        var inbound = Convert.ToInt32(type.InvokeMember("DefaultInboundAction", BindingFlags.GetProperty, null, policy, new object[] { profile }));
        var outbound = Convert.ToInt32(type.InvokeMember("DefaultOutboundAction", BindingFlags.GetProperty, null, policy, new object[] { profile }));
        return inbound == (blockInbound ? 0 : 1) && outbound == (blockOutbound ? 0 : 1);
      } catch {
        return false;
      }
    }

    /// <summary>
    /// A failed late-bound call arrives as a TargetInvocationException. The inner COM exception is
    /// rethrown with its original stack, so callers see the real error.
    /// </summary>
    static object Get(object rule, string name) {
      try { return rule.GetType().InvokeMember(name, BindingFlags.GetProperty, null, rule, null); }
      catch (TargetInvocationException ex) {
        if (ex.InnerException != null) ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
        throw;
      }
    }

    static bool IsEnabled(object rule) { return Convert.ToBoolean(Get(rule, "Enabled")); }
    static void SetEnabled(object rule, bool value) {
      try { rule.GetType().InvokeMember("Enabled", BindingFlags.SetProperty, null, rule, new object[] { value }); }
      catch (TargetInvocationException ex) {
        if (ex.InnerException != null) ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
        throw;
      }
    }

    /// <summary>
    /// Builds a key from twelve rule properties, deliberately leaving out Enabled, so a rule keeps
    /// the same key whether it is on or off. Its SHA-256 hash in hex gives 64 characters, the
    /// length Restore checks for. Rules that are exactly the same share one key.
    /// </summary>
    static string Identity(object rule) {
      var json = new JavaScriptSerializer().Serialize(new object[] {
        Get(rule, "Name"), Get(rule, "ApplicationName"), Get(rule, "ServiceName"), Get(rule, "Profiles"), Get(rule, "Protocol"), Get(rule, "LocalAddresses"), Get(rule, "RemoteAddresses"), Port(rule, "LocalPorts"), Port(rule, "RemotePorts"), Get(rule, "InterfaceTypes"), Get(rule, "Grouping"), Get(rule, "Description")
      });
      using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(json))).Replace("-", "");
    }

    static string Port(object rule, string name) {
      // Gives an empty string when the port property cannot be read, and null only when it reads
      // as null, so the two cases hash differently.
      try { var value = Get(rule, name); return value == null ? null : Convert.ToString(value); } catch { return ""; }
    }

    static List<object> Rules(object policy) {
      var result = new List<object>();
      var collection = Get(policy, "Rules");
      try {
        foreach (var raw in (IEnumerable)collection) {
          var selected = false;
          // Keeps only rules with direction 2 (outbound) and action 1 (allow). Every other rule is
          // released right away, including one whose read throws.
          try { selected = Convert.ToInt32(Get(raw, "Direction")) == 2 && Convert.ToInt32(Get(raw, "Action")) == 1; }
          finally { if (!selected) Release(raw); }
          if (selected) result.Add(raw);
        }
      } catch { ReleaseAll(result); throw; }
      finally { Release(collection); }
      return result;
    }

    internal static bool Suspend(string statePath, object policy, HashSet<string> exclusions, Func<bool> cancelled = null) {
      if (File.Exists(statePath)) throw new IOException("Не восстановлены разрешения брандмауэра от предыдущей блокировки.");
      var all = Rules(policy);
      try {
        // Exclusions match on the rule's Name property only.
        var targets = all.Where(raw => !exclusions.Contains(Convert.ToString(Get(raw, "Name")))).ToList();
        // Counts enabled rules per identity, so duplicate rules can be restored to the same number
        // later.
        var snapshot = targets.Where(IsEnabled).GroupBy(Identity).Select(group => new SavedRule { Identity = group.Key, EnabledCount = group.Count() }).ToList();
        // If cancelled here, nothing has been written or changed yet.
        if (cancelled != null && cancelled()) return false;
        var temp = statePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
          var bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(snapshot));
          // CreateNew plus Flush(true) makes sure the whole snapshot is on disk before the move
          // puts it at statePath.
          using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
          File.Move(temp, statePath);
        } finally { if (File.Exists(temp)) File.Delete(temp); }
        foreach (var raw in targets) {
          // If cancelled here, the state file remains, so Restore can re-enable the rules that
          // were already turned off.
          if (cancelled != null && cancelled()) return false;
          if (IsEnabled(raw)) SetEnabled(raw, false);
          if (IsEnabled(raw)) throw new InvalidOperationException("Не удалось приостановить разрешающее правило брандмауэра.");
        }
      } finally { ReleaseAll(all); }
      // Reads the rules again so that any non-excluded allow rule added or re-enabled during the
      // loop causes a failure.
      var remaining = Rules(policy);
      try { if (remaining.Any(raw => IsEnabled(raw) && !exclusions.Contains(Convert.ToString(Get(raw, "Name"))))) throw new InvalidOperationException("Политика брандмауэра продолжает разрешать исходящий трафик."); }
      finally { ReleaseAll(remaining); }
      return true;
    }

    internal sealed class SavedRule {
      public string Identity { get; set; }
      public int EnabledCount { get; set; }
    }

    internal static void Restore(string statePath, object policy) {
      if (!File.Exists(statePath)) return;
      var snapshot = new JavaScriptSerializer().Deserialize<SavedRule[]>(File.ReadAllText(statePath));
      // Rejects the whole file if any entry has a null identity, an identity not 64 characters
      // long, or a count outside 0 to 10000.
      if (snapshot == null || snapshot.Any(item => item == null || item.EnabledCount < 0 || item.EnabledCount > 10000 || item.Identity == null || item.Identity.Length != 64)) throw new IOException("Повреждена запись восстановления правил брандмауэра.");
      var all = Rules(policy);
      try { RestoreFrom(all, snapshot); }
      finally { ReleaseAll(all); }
      // Runs only if RestoreFrom did not throw, so a failed restore leaves the file in place for
      // another try.
      File.Delete(statePath);
    }

    static void RestoreFrom(List<object> all, SavedRule[] snapshot) {
      var groups = new Dictionary<string, List<object>>(StringComparer.Ordinal);
      foreach (var raw in all) {
        var identity = Identity(raw);
        List<object> group;
        if (!groups.TryGetValue(identity, out group)) groups[identity] = group = new List<object>();
        group.Add(raw);
      }
      foreach (var item in snapshot) {
        List<object> group;
        if (!groups.TryGetValue(item.Identity, out group)) continue;
        var enabled = group.Count(raw => IsEnabled(raw));
        foreach (var raw in group) {
          // For example, with a saved count of 2 and a group of three rules of which one is
          // enabled, only the first disabled rule is turned on. Saved identities with no current
          // match are skipped.
          if (enabled >= item.EnabledCount) break;
          if (!IsEnabled(raw)) { SetEnabled(raw, true); if (!IsEnabled(raw)) throw new IOException("Не удалось восстановить правило брандмауэра."); enabled++; }
        }
      }
    }
  }
}
