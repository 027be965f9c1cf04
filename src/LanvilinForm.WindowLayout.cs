/*
 * Moves and resizes the form that hosts the WebView2 control when it switches between the login,
 * compact and main layouts, maximizes or restores, and closes to the tray. Each command returns a
 * dictionary with "ok" and often "duration", so the page knows how long to wait. Most transitions
 * work the same way. A bitmap snapshot of the web view is laid over the form, and the web view is
 * undocked at its final size. The window is then animated, either by changing Bounds or by
 * changing a clip Region, on a background thread that runs each frame on the UI thread. At the end
 * the web view is docked again and the snapshot is removed, usually after a short timer. The
 * methods share the mode flags, windowAnimationActive, the animation generation counter,
 * snapshotBox and snapshotClearTimer. Sizes pass through Dpi() using the cached windowDpi, and
 * ApplyDpiChange rescales the stored sizes when that value changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Timer = System.Windows.Forms.Timer;

namespace BraroLin {
  internal sealed partial class LanvilinForm : Form {
    /// <summary>
    /// In login mode, or while an animation is running, this returns duration 0 and changes
    /// nothing, so a second click during the 360 ms animation is ignored. mainWindowMaximized
    /// changes only in the completion delegate, so during the animation it still describes the
    /// starting state.
    /// </summary>
    private object ToggleMaximizeWindow() {
      if (loginWindowMode) {
        return new Dictionary<string, object> { { "ok", true }, { "duration", 0 } };
      }
      if (windowAnimationActive) {
        return new Dictionary<string, object> { { "ok", true }, { "duration", 0 } };
      }
      if (mainWindowMaximized) {
        AnimateWindowBounds(
          restoredMainBounds,
          360,
          delegate {
            mainWindowMaximized = false;
          }
        );
      } else {
        // The current bounds are saved so the restore branch can animate back to them;
        // ApplyDpiChange rescales the size of this stored rectangle.
        restoredMainBounds = Bounds;
        Rectangle workArea = Screen.FromControl(this).WorkingArea;
        AnimateWindowBounds(
          workArea,
          360,
          delegate {
            mainWindowMaximized = true;
          }
        );
      }
      return new Dictionary<string, object> { { "ok", true }, { "duration", 360 } };
    }

    /// <summary>
    /// The window fades to opacity 0 over 200 ms before it hides to the tray; the call returns at
    /// once and reports the fade length.
    /// </summary>
    private object CloseWindow() {
      FadeWindowTo(0.0, 200, delegate {
        HideToTray(true);
      });
      return new Dictionary<string, object> { { "ok", true }, { "duration", 200 } };
    }

    private object SetWindowMode(Dictionary<string, object> payload) {
      // A null payload, or one without a "login" key, selects main mode; a request for the mode
      // already active returns early with no duration.
      bool login = payload != null && payload.ContainsKey("login") && Convert.ToBoolean(payload["login"]);
      if (login == loginWindowMode) {
        return new Dictionary<string, object> { { "ok", true } };
      }
      if (WindowState != FormWindowState.Normal) {
        WindowState = FormWindowState.Normal;
      }
      loginWindowMode = login;
      if (login) {
        compactAppMode = false;
      }
      mainWindowMaximized = false;
      // The size limits are cleared so the animation can pass through sizes outside the old pinned
      // range; the transition's completion delegate sets them again.
      MaximumSize = Size.Empty;
      MinimumSize = Size.Empty;
      // Leaving login opens the compact shell at the minimum logical height 208 when
      // compactAppMode is still set, otherwise the main size.
      Size target = login ? loginWindowSize : (compactAppMode ? GetCompactWindowSize(208) : GetMainWindowSize());
      int duration = login ? 420 : 560;
      HostLog("set_window_mode: login=" + login + " compact=" + compactAppMode + " from=" + Bounds + " targetSize=" + target);
      if (login) {
        // For login, the web view is undocked at its current size, so the page does not reflow
        // while the snapshot covers it. A failed capture returns null, which ShowSnapshotOverlay
        // ignores.
        ShowSnapshotOverlay(CaptureWebViewBitmap());
        webView.Dock = DockStyle.None;
      } else {
        // The web view is pinned at the origin at its final size, so the page can lay out for the
        // main window behind the snapshot.
        if (webView.Dock == DockStyle.Fill) {
          webView.Dock = DockStyle.None;
          webView.Location = new Point(0, 0);
          webView.Size = target;
        }
        Bitmap mainSnapshot = CaptureWebViewBitmap();
        if (mainSnapshot != null) {
          ShowSnapshotOverlay(mainSnapshot);
        }
      }
      AnimateWindowTransition(target, login, duration);
      return new Dictionary<string, object> { { "ok", true }, { "duration", duration } };
    }

    /// <summary>
    /// Freezes the current frame and undocks the web view at the current client size, so a later
    /// SetAppLayout can resize the window without showing a reflow. In login mode it does nothing.
    /// </summary>
    private object PrepareAppLayout() {
      if (loginWindowMode) {
        return new Dictionary<string, object> { { "ok", true }, { "skipped", true } };
      }
      ShowSnapshotOverlay(CaptureWebViewBitmap());
      if (webView.Dock == DockStyle.Fill) {
        webView.Dock = DockStyle.None;
        webView.Location = new Point(0, 0);
        webView.Size = ClientSize;
      }
      HostLog("prepare_app_layout: snapshot frozen at " + Bounds);
      return new Dictionary<string, object> { { "ok", true } };
    }

    private object SetAppLayout(Dictionary<string, object> payload) {
      if (loginWindowMode) {
        return new Dictionary<string, object> { { "ok", true }, { "skipped", true }, { "duration", 0 } };
      }
      bool compact = payload != null && payload.ContainsKey("compact") && Convert.ToBoolean(payload["compact"]);
      int compactHeight = 208;
      if (payload != null && payload.ContainsKey("height")) {
        // The requested compact height is clamped to 208..520 logical pixels: 600 becomes 520 and
        // 100 becomes 208.
        compactHeight = Math.Max(208, Math.Min(520, Convert.ToInt32(payload["height"])));
      }
      Size target = compact ? GetCompactWindowSize(compactHeight) : GetMainWindowSize();
      // This case is a compact-to-compact change in which the width is within 4 px but the height
      // differs by 4 or more. Only the height changes, so the window animates its own bounds in
      // place instead of using the clip-region reveal.
      bool sameFamilyResize = compact && compactAppMode && Math.Abs(Width - target.Width) < 4 && (Math.Abs(Height - target.Height) >= 4);
      if (WindowState != FormWindowState.Normal) {
        WindowState = FormWindowState.Normal;
      }
      mainWindowMaximized = false;
      MaximumSize = Size.Empty;
      MinimumSize = Size.Empty;
      if (sameFamilyResize) {
        Rectangle workArea = Screen.FromControl(this).WorkingArea;
        int newLeft = Left;
        int newTop = Top;
        // The top edge is kept where it is but clamped, so the window stays at least Dpi(8) inside
        // the work area. A taller target that would pass the bottom edge pushes the window up.
        newTop = Math.Max(workArea.Top + Dpi(8), Math.Min(workArea.Bottom - target.Height - Dpi(8), newTop));
        Rectangle endBounds = new Rectangle(newLeft, newTop, target.Width, target.Height);
        Size pinned = target;
        HostLog("set_app_layout height: from=" + Bounds + " to=" + endBounds);
        // On completion the new size is pinned, the web view is docked again, the snapshot is
        // dropped at once and zoom is resynced.
        AnimateWindowBounds(endBounds, 240, delegate {
          MinimumSize = pinned;
          MaximumSize = pinned;
          webView.Dock = DockStyle.Fill;
          ClearSnapshotOverlay(true);
          SyncWebViewRasterization();
        });
        return new Dictionary<string, object> { { "ok", true }, { "duration", 240 } };
      }
      // Same mode and a size within 4 px means no animation. The limits are reapplied: compact
      // pins both limits, main gets the main minimum and no maximum.
      if (compact == compactAppMode && Math.Abs(Width - target.Width) < 4 && Math.Abs(Height - target.Height) < 4) {
        MinimumSize = compact ? target : MainMinimumSize();
        if (compact) {
          MaximumSize = target;
        } else {
          MaximumSize = Size.Empty;
        }
        ClearSnapshotOverlay(true);
        SyncWebViewRasterization();
        return new Dictionary<string, object> { { "ok", true }, { "duration", 0 } };
      }
      // shrink means main to compact, expand means compact to main; both are false for a compact
      // resize that changes the width.
      bool shrink = compact && !compactAppMode;
      bool expand = !compact && compactAppMode;
      // The mode is stored before the zoom resync because SyncWebViewRasterization applies
      // MainFitScale only outside compact mode.
      compactAppMode = compact;
      SyncWebViewRasterization();
      int duration = 420;
      HostLog("set_app_layout: compact=" + compact + " shrink=" + shrink + " expand=" + expand + " from=" + Bounds + " targetSize=" + target);
      if (webView.Dock == DockStyle.Fill) {
        webView.Dock = DockStyle.None;
        webView.Location = new Point(0, 0);
      }
      webView.Size = target;
      // A new capture is taken only when no snapshot is already shown, so the frame frozen by
      // PrepareAppLayout is kept.
      if (snapshotBox == null || snapshotBox.Image == null) {
        ShowSnapshotOverlay(CaptureWebViewBitmap());
      }
      AnimateCompactTransition(target, shrink || expand || compact, shrink, duration);
      ApplyWebViewMemoryTarget(false);
      return new Dictionary<string, object> { { "ok", true }, { "duration", duration } };
    }

    /// <summary>
    /// A missing or non-positive height is not applied. An accepted height is stored in
    /// loginWindowSize even when resizing is deferred, so the next switch to login uses it.
    /// </summary>
    private object SetLoginHeight(Dictionary<string, object> payload) {
      int heightLogical = payload != null && payload.ContainsKey("height") ? Convert.ToInt32(payload["height"]) : 0;
      if (heightLogical <= 0) {
        return new Dictionary<string, object> { { "ok", true }, { "applied", false } };
      }
      Rectangle initialWorkArea = Screen.FromControl(this).WorkingArea;
      int requestedHeight = heightLogical;
      // Example at 144 DPI with a work-area height of 1400: a request of 500 gives Dpi(500)=750,
      // which lies between the floor Dpi(380)=570 and the ceiling 1400-Dpi(24)=1364, so 750 is
      // used. requestedHeight keeps the original value for the logs.
      heightLogical = Math.Max(Dpi(380), Math.Min(initialWorkArea.Height - Dpi(24), Dpi(heightLogical)));
      loginWindowSize = new Size(Dpi(430), heightLogical);
      // WebView documents can report transient heights while the host is moving
      // between app modes. Keep the edited login dimensions, but only
      // resize/animate while the desktop form is truly a normal login window.
      bool modeTransitioning = webView.Dock != DockStyle.Fill || windowTransitionTimer != null;
      if (!loginWindowMode || modeTransitioning || WindowState != FormWindowState.Normal) {
        HostLog("set_login_height deferred: requested=" + requestedHeight + " bounds=" + Bounds + " login=" + loginWindowMode + " modeTransition=" + modeTransitioning);
        return new Dictionary<string, object> { { "ok", true }, { "applied", false } };
      }
      // Within 3 px, and with no animation running, the size is only pinned.
      if (!windowAnimationActive && Math.Abs(Height - heightLogical) < 3) {
        MinimumSize = loginWindowSize;
        MaximumSize = loginWindowSize;
        return new Dictionary<string, object> { { "ok", true }, { "applied", true } };
      }
      MinimumSize = Size.Empty;
      MaximumSize = Size.Empty;
      Rectangle workArea = initialWorkArea;
      // The vertical center is kept. With Top 100, Height 600 and a new height of 750, the top
      // becomes 100+300-375=25, and the clamp then raises it to at least workArea.Top+Dpi(8).
      int top = Top + Height / 2 - heightLogical / 2;
      top = Math.Max(workArea.Top + Dpi(8), Math.Min(workArea.Bottom - heightLogical - Dpi(8), top));
      Rectangle visibleEndBounds = new Rectangle(Left, top, Width, heightLogical);
      // The current width is kept, not the width from loginWindowSize.
      Size pinnedSize = new Size(Width, heightLogical);
      HostLog("set_login_height animate: requested=" + requestedHeight + " clamped=" + heightLogical + " from=" + Bounds + " to=" + visibleEndBounds + " workArea=" + workArea);
      AnimateWindowBounds(visibleEndBounds, 220, delegate {
        MinimumSize = pinnedSize;
        MaximumSize = pinnedSize;
        HostLog("set_login_height done: bounds=" + Bounds);
      });
      return new Dictionary<string, object> { { "ok", true }, { "applied", true } };
    }

    /// <summary>
    /// Centers the web view only when it is undocked. A web view larger than the client area gets
    /// negative offsets, so it is cropped evenly on both sides.
    /// </summary>
    private void CenterWebViewInClientArea() {
      if (webView.Dock != DockStyle.None) {
        return;
      }
      webView.Location = new Point(
        (ClientSize.Width - webView.Width) / 2,
        (ClientSize.Height - webView.Height) / 2
      );
    }

    /// <summary>
    /// Returns null when the web view is under 8 px in either dimension, has no handle, PrintWindow
    /// fails, or anything throws. On success the caller owns the bitmap.
    /// </summary>
    private Bitmap CaptureWebViewBitmap() {
      try {
        int width = webView.Width;
        int height = webView.Height;
        if (width < 8 || height < 8 || !webView.IsHandleCreated) {
          return null;
        }
        Bitmap bitmap = new Bitmap(width, height);
        bool ok;
        using (Graphics graphics = Graphics.FromImage(bitmap)) {
          // The fill color shows wherever PrintWindow paints nothing.
          graphics.Clear(Color.FromArgb(5, 7, 18));
          // The HDC must be released before the Graphics object is disposed; the finally block
          // releases it even when PrintWindow throws.
          IntPtr hdc = graphics.GetHdc();
          try {
            ok = PrintWindow(webView.Handle, hdc, 2u);
          } finally {
            graphics.ReleaseHdc(hdc);
          }
        }
        if (!ok) {
          bitmap.Dispose();
          return null;
        }
        return bitmap;
      } catch {
        return null;
      }
    }

    /// <summary>
    /// Takes ownership of the bitmap and disposes the image it replaces. Any pending clear timer is
    /// stopped first, so a clear scheduled earlier cannot remove this new snapshot. Normal size
    /// mode draws the image 1:1 from the top-left corner.
    /// </summary>
    private void ShowSnapshotOverlay(Bitmap bitmap) {
      if (bitmap == null) {
        return;
      }
      StopSnapshotClearTimer();
      if (snapshotBox == null) {
        snapshotBox = new PictureBox {
          BackColor = Color.FromArgb(5, 7, 18),
          SizeMode = PictureBoxSizeMode.Normal,
          Dock = DockStyle.Fill,
          Margin = Padding.Empty
        };
        Controls.Add(snapshotBox);
      }
      Image old = snapshotBox.Image;
      snapshotBox.Image = bitmap;
      if (old != null) {
        old.Dispose();
      }
      snapshotBox.Visible = true;
      // The overlay is brought in front of the web view in the z-order so it covers the live page.
      snapshotBox.BringToFront();
    }

    /// <summary>
    /// The web view is docked to Fill even when there is no snapshot, because callers rely on this
    /// to leave the web view docked. A non-immediate clear waits 120 ms, giving the docked web view
    /// time to paint before the overlay goes.
    /// </summary>
    private void ClearSnapshotOverlay(bool immediate) {
      // Dock the web view before the snapshot goes away.
      if (webView != null && !webView.IsDisposed) {
        webView.Dock = DockStyle.Fill;
      }
      if (snapshotBox == null) {
        return;
      }
      if (immediate) {
        DisposeSnapshotBox();
        return;
      }
      StopSnapshotClearTimer();
      snapshotClearTimer = new Timer { Interval = 120 };
      snapshotClearTimer.Tick += delegate {
        StopSnapshotClearTimer();
        DisposeSnapshotBox();
      };
      snapshotClearTimer.Start();
    }

    /// <summary>
    /// The field is set to null before anything is disposed, so a nested call finds nothing to do.
    /// The image is detached before the box is disposed and is then disposed separately.
    /// </summary>
    private void DisposeSnapshotBox() {
      if (snapshotBox == null) {
        return;
      }

      PictureBox box = snapshotBox;
      snapshotBox = null;
      Controls.Remove(box);
      Image image = box.Image;
      box.Image = null;
      box.Dispose();
      if (image != null) {
        image.Dispose();
      }
    }

    /// <summary>
    /// Every Tick handler in this file calls this first, so each timer fires only once.
    /// </summary>
    private void StopSnapshotClearTimer() {
      if (snapshotClearTimer == null) {
        return;
      }
      snapshotClearTimer.Stop();
      snapshotClearTimer.Dispose();
      snapshotClearTimer = null;
    }

    /// <summary>
    /// Only acts in login mode, that is, before leaving login for the main window.
    /// </summary>
    private object PrepareWindowMode() {
      // Capture the current layout, overlay it and pin the WebView2 to the
      // main window dimensions before the mode swap.
      if (!loginWindowMode) {
        return new Dictionary<string, object> { { "ok", true }, { "prepared", false } };
      }
      ShowSnapshotOverlay(CaptureWebViewBitmap());
      Size mainSize = GetMainWindowSize();
      webView.Dock = DockStyle.None;
      webView.Location = new Point(0, 0);
      webView.Size = mainSize;
      HostLog("prepare_window_mode: webView pinned to " + mainSize);

      // Safety release: drop the overlay after a delay so the user is not
      // stuck on a frozen snapshot.
      StopSnapshotClearTimer();
      // If nothing clears the overlay within 5000 ms, this timer clears it and docks the web view.
      snapshotClearTimer = new Timer { Interval = 5000 };
      snapshotClearTimer.Tick += delegate {
        StopSnapshotClearTimer();
        ClearSnapshotOverlay(true);
      };
      snapshotClearTimer.Start();
      return new Dictionary<string, object> { { "ok", true }, { "prepared", true } };
    }

    /// <summary>
    /// Uses the delayed 120 ms clear.
    /// </summary>
    private object ClearWindowSnapshotCommand() {
      ClearSnapshotOverlay(false);
      return new Dictionary<string, object> { { "ok", true } };
    }

    /// <summary>
    /// The main size is the work area minus a Dpi(48) margin, kept no smaller than MainMinimumSize
    /// and no larger than Dpi(1600) by Dpi(900). At 96 DPI, a 1920x1040 work area gives 1600x900,
    /// and a 1366x728 work area gives 1318x720.
    /// </summary>
    private Size GetMainWindowSize() {
      Rectangle workArea = Screen.FromControl(this).WorkingArea;
      Size minimum = MainMinimumSize();
      int preferredWidth = Math.Min(Dpi(1600), Math.Max(minimum.Width, workArea.Width - Dpi(48)));
      int preferredHeight = Math.Min(Dpi(900), Math.Max(minimum.Height, workArea.Height - Dpi(48)));
      return new Size(preferredWidth, preferredHeight);
    }

    /// <summary>
    /// The design minimum, 1120 by 720 logical pixels, shrinks to the work area on smaller screens.
    /// </summary>
    private Size MainMinimumSize() {
      Rectangle workArea = Screen.FromControl(this).WorkingArea;
      return new Size(
        Math.Min(Dpi(1120), workArea.Width),
        Math.Min(Dpi(720), workArea.Height)
      );
    }

    /// <summary>
    /// Gives the fraction of the 1120x720 design size that the client area fits, clamped to
    /// 0.6..1.0. At 96 DPI a 960x720 client gives about 0.857, and a 500x300 client gives 0.417,
    /// which is raised to 0.6. An empty client area gives 1.0.
    /// </summary>
    private double MainFitScale() {
      Size client = ClientSize;
      if (client.Width <= 0 || client.Height <= 0) {
        return 1.0;
      }
      double horizontal = client.Width / (double)Dpi(1120);
      double vertical = client.Height / (double)Dpi(720);
      double fit = Math.Min(horizontal, vertical);
      if (fit >= 1.0) {
        return 1.0;
      }
      return Math.Max(0.600, fit);
    }


    private Size GetCompactWindowSize(int heightLogical) {
      // The caller gives `heightLogical` in CSS pixels. Dpi() scales it to
      // device pixels exactly once before applying the native window size.
      Rectangle workArea = Screen.FromControl(this).WorkingArea;
      // The work area is converted back to 96-DPI logical width; DPI values under 96 count as 96.
      // For example, 3840 px at 144 DPI is 2560 logical, which selects width 410.
      int workWidth = (int)Math.Round(workArea.Width * 96.0 / Math.Max(96, windowDpi));
      int width = 380;
      if (workWidth >= 3000) {
        width = 440;
      } else if (workWidth >= 2200) {
        width = 410;
      } else if (workWidth >= 1800) {
        width = 390;
      }
      // On work areas at least 3000 logical wide, 208 or less becomes 240, and 209..370 is raised
      // to at least 400. From 2200, the values are 224 and 390. Heights above 370 are left as
      // requested.
      int height = Math.Max(208, heightLogical);
      // Give wider screens a taller floor for the compact shell.
      if (workWidth >= 3000) {
        if (heightLogical <= 208) {
          height = 240;
        } else if (heightLogical <= 370) {
          height = Math.Max(height, 400);
        }
      } else if (workWidth >= 2200) {
        if (heightLogical <= 208) {
          height = 224;
        } else if (heightLogical <= 370) {
          height = Math.Max(height, 390);
        }
      }
      // The UI scale multiplies the logical width and height before Dpi() converts them.
      double compactScale = ClampUiScalePercent(uiScalePercent) / 100.0;
      width = (int)Math.Round(width * compactScale);
      height = (int)Math.Round(height * compactScale);
      // Each dimension is capped at the work area minus Dpi(24), but the scaled minimum of 340x200
      // wins if the two conflict. At 96 DPI, scale 1.0 and a 1920 logical width with height 208,
      // the result is 390x208.
      int maxWidth = Math.Min(workArea.Width - Dpi(24), Dpi(width));
      int maxHeight = Math.Min(workArea.Height - Dpi(24), Dpi(height));
      int minWidth = Dpi((int)Math.Round(340 * compactScale));
      int minHeight = Dpi((int)Math.Round(200 * compactScale));
      return new Size(Math.Max(minWidth, maxWidth), Math.Max(minHeight, maxHeight));
    }

    /// <summary>
    /// The target keeps the current horizontal center and top edge, clamped Dpi(8) inside the work
    /// area. The form is resized only once, to the larger of the two rectangles: the current bounds
    /// when shrinking, the end bounds otherwise. A top-centered clip region then animates from the
    /// start size to the target size.
    /// </summary>
    private void AnimateCompactTransition(Size targetSize, bool layoutSwitch, bool shrinking, int durationMs) {
      Rectangle current = Bounds;
      Rectangle workArea = Screen.FromControl(this).WorkingArea;
      // Example: current left 500 and width 1600, with target width 390, gives left 500+605=1105.
      int left = current.Left + (current.Width - targetSize.Width) / 2;
      int top = current.Top;
      left = Math.Max(workArea.Left + Dpi(8), Math.Min(workArea.Right - targetSize.Width - Dpi(8), left));
      top = Math.Max(workArea.Top + Dpi(8), Math.Min(workArea.Bottom - targetSize.Height - Dpi(8), top));
      Rectangle endBounds = new Rectangle(left, top, targetSize.Width, targetSize.Height);
      Size startExposedSize = current.Size;
      Rectangle hostBounds;
      Size hostClientSize;
      if (shrinking) {
        hostBounds = current;
        hostClientSize = startExposedSize;
      } else {
        hostBounds = endBounds;
        hostClientSize = endBounds.Size;
      }
      // The clip region is set before the bounds jump, so the first frame at the new bounds shows
      // only the start-size area.
      ApplyRevealRegion(hostClientSize, startExposedSize, true);
      Bounds = hostBounds;
      RunVsyncWindowAnimation(durationMs, delegate(double eased) {
        int width = (int)Math.Round(startExposedSize.Width + (targetSize.Width - startExposedSize.Width) * eased);
        int height = (int)Math.Round(startExposedSize.Height + (targetSize.Height - startExposedSize.Height) * eased);
        ApplyRevealRegion(hostClientSize, new Size(width, height), true);
      }, delegate {
        Region previousRegion = Region;
        Region = null;
        if (previousRegion != null) {
          previousRegion.Dispose();
        }
        Bounds = endBounds;
        // Pins compact sizes; an expand to main restores the main minimum and removes the maximum.
        if (shrinking || compactAppMode) {
          MinimumSize = targetSize;
          MaximumSize = targetSize;
        } else {
          MinimumSize = MainMinimumSize();
          MaximumSize = Size.Empty;
        }
        webView.Dock = DockStyle.Fill;
        SyncWebViewRasterization();
        StopSnapshotClearTimer();
        // A 160 ms delay lets the docked web view paint before the snapshot is removed.
        snapshotClearTimer = new Timer { Interval = 160 };
        snapshotClearTimer.Tick += delegate {
          StopSnapshotClearTimer();
          ClearSnapshotOverlay(true);
        };
        snapshotClearTimer.Start();
      });
    }

    private void AnimateWindowTransition(Size targetSize, bool login, int durationMs) {
      AnimateWindowTransition(targetSize, login, durationMs, false);
    }

    /// <summary>
    /// Login keeps the current size as the host and shrinks a centered clip region down to the
    /// target. The other direction sets the host to the target size at once and grows the region
    /// from the start size, which is clamped to the host's size. Either way the host is centered on
    /// the work area.
    /// </summary>
    private void AnimateWindowTransition(Size targetSize, bool login, int durationMs, bool compact) {
      Size startSize = Size;
      Size revealStartSize = login ? startSize : targetSize;
      Rectangle hostBounds = GetCenteredBounds(revealStartSize);
      Size hostClientSize = hostBounds.Size;
      ApplyRevealRegion(hostClientSize, startSize, false);
      Bounds = hostBounds;
      RunVsyncWindowAnimation(durationMs, delegate(double eased) {
        int width = (int)Math.Round(startSize.Width + (targetSize.Width - startSize.Width) * eased);
        int height = (int)Math.Round(startSize.Height + (targetSize.Height - startSize.Height) * eased);
        ApplyRevealRegion(hostClientSize, new Size(width, height), false);
      }, delegate {
        Region previousRegion = Region;
        Region = null;
        if (previousRegion != null) {
          previousRegion.Dispose();
        }
        // Once the region is removed, the window takes the target size and is centered again;
        // login pins both limits, main sets only the minimum.
        Size = targetSize;
        Location = GetCenteredBounds(targetSize).Location;
        if (login) {
          MinimumSize = targetSize;
          MaximumSize = targetSize;
        } else {
          MinimumSize = MainMinimumSize();
          MaximumSize = Size.Empty;
        }
        StopSnapshotClearTimer();
        snapshotClearTimer = new Timer { Interval = 1000 };
        snapshotClearTimer.Tick += delegate {
          StopSnapshotClearTimer();
          ClearSnapshotOverlay(true);
        };
        snapshotClearTimer.Start();
      });
    }

    /// <summary>
    /// Cancels any running transition and takes a new generation number. A worker thread computes
    /// eased progress from elapsed time, so late frames skip ahead instead of slowing down. A newer
    /// animation changes the generation, which makes this thread stop and skips its completion,
    /// leaving the flag and the high-resolution timer to the newer run.
    /// </summary>
    private void RunVsyncWindowAnimation(int durationMs, Action<double> renderFrame, Action completed) {
      StopWindowTransition();
      int generation = ++windowAnimationGeneration;
      windowAnimationActive = true;
      BeginHighResTimer();
      Thread thread = new Thread(delegate() {
        Stopwatch clock = Stopwatch.StartNew();
        bool cancelled = false;
        double progress = 0.0;
        while (progress < 1.0) {
          progress = Math.Min(1.0, clock.Elapsed.TotalMilliseconds / durationMs);
          double eased = EaseInOut(progress);
          try {
            // Invoke blocks until the frame is drawn on the UI thread, so at most one frame is
            // waiting at a time; if the form is gone, Invoke throws and the thread ends.
            Invoke(new Action(delegate {
              if (windowAnimationGeneration != generation) {
                cancelled = true;
                return;
              }
              renderFrame(eased);
            }));
          } catch {
            return;
          }
          if (cancelled) {
            return;
          }
          // The frame at progress 1.0 is drawn before the loop ends, so the last region matches
          // the target exactly.
          if (progress >= 1.0) {
            break;
          }
          // DwmFlush waits for the next desktop composition, which paces frames to the display. A
          // non-zero result falls back to an 8 ms sleep.
          if (DwmFlush() != 0) {
            Thread.Sleep(8);
          }
        }
        try {
          // The completion runs through BeginInvoke so the worker does not wait. The generation is
          // checked again on the UI thread, because a new animation may have started since the
          // last frame.
          BeginInvoke(new Action(delegate {
            if (windowAnimationGeneration != generation) {
              return;
            }
            windowAnimationActive = false;
            EndHighResTimer();
            completed();
          }));
        } catch {
        }
      });
      // A background thread does not keep the process alive if the app exits mid-animation.
      thread.IsBackground = true;
      thread.Name = "lanvilin-window-animation";
      thread.Start();
    }

    private void ApplyRevealRegion(Size clientSize, Size visible) {
      ApplyRevealRegion(clientSize, visible, false);
    }

    /// <summary>
    /// The visible size is clamped to between 1 and the client size and centered horizontally;
    /// vertically it is centered or placed at the top. For example, client 1600x900 with visible
    /// 390x208 and topCenter gives (605,0,390,208). The old region is disposed only after the form
    /// holds the new one.
    /// </summary>
    private void ApplyRevealRegion(Size clientSize, Size visible, bool topCenter) {
      int visibleWidth = Math.Min(clientSize.Width, Math.Max(1, visible.Width));
      int visibleHeight = Math.Min(clientSize.Height, Math.Max(1, visible.Height));
      Rectangle revealRect = new Rectangle(
        (clientSize.Width - visibleWidth) / 2,
        topCenter ? 0 : (clientSize.Height - visibleHeight) / 2,
        visibleWidth,
        visibleHeight
      );
      Region previousRegion = Region;
      Region = new Region(revealRect);
      if (previousRegion != null) {
        previousRegion.Dispose();
      }
    }

    /// <summary>
    /// Sizes larger than the work area give negative offsets, centering the overflow around the
    /// work area.
    /// </summary>
    private Rectangle GetCenteredBounds(Size size) {
      Rectangle workArea = Screen.FromControl(this).WorkingArea;
      return new Rectangle(
        workArea.Left + (workArea.Width - size.Width) / 2,
        workArea.Top + (workArea.Height - size.Height) / 2,
        size.Width,
        size.Height
      );
    }

    private static int SafeSystemDpi() {
      // Prefer the process-level DPI signal, then the screen DC, then 96.
      try {
        int dpi = GetDpiForSystem();
        // A non-positive result falls through to the screen DC measurement.
        if (dpi > 0) {
          return dpi;
        }
      } catch {
      }
      try {
        using (Graphics measuringGraphics = Graphics.FromHwnd(IntPtr.Zero)) {
          return (int)Math.Round(measuringGraphics.DpiX);
        }
      } catch {
        return 96;
      }
    }

    // Convert a 96-DPI-relative logical pixel value to a device-pixel value
    // using the window's current monitor DPI.
    private int Dpi(int logical) {
      // Math.Round rounds halves to even: at 144 DPI, Dpi(1)=1.5 becomes 2, while Dpi(3)=4.5
      // becomes 4. At 120 DPI, Dpi(8)=10.
      return (int)Math.Round(logical * windowDpi / 96.0);
    }

    private Size Dpi(int width, int height) {
      return new Size(Dpi(width), Dpi(height));
    }

    // Re-read the live DPI from Win32 and apply it if it drifted from the
    // cached windowDpi.
    private void SyncDpiFromWindow() {
      int live = 0;
      try {
        // Any failure leaves live at 0, so the cached DPI stays as it is.
        live = GetDpiForWindow(this.Handle);
      } catch {
      }
      if (live > 0 && live != windowDpi) {
        ApplyDpiChange(live, Rectangle.Empty);
      }
    }

    private static int ScaleByRatio(int value, double ratio) {
      return (int)Math.Round(value * ratio);
    }

    /// <summary>
    /// Rescales the stored sizes by the ratio of new to old DPI. Positions are kept and only widths
    /// and heights change. For example, going from 96 to 144 DPI gives ratio 1.5, so a 430-wide
    /// login size becomes 645.
    /// </summary>
    private void ApplyDpiChange(int newDpi, Rectangle suggested) {
      if (newDpi <= 0 || newDpi == windowDpi) {
        return;
      }
      double ratio = newDpi / (double)windowDpi;
      windowDpi = newDpi;
      loginWindowSize = new Size(
        ScaleByRatio(loginWindowSize.Width, ratio),
        ScaleByRatio(loginWindowSize.Height, ratio)
      );
      if (!restoredMainBounds.IsEmpty) {
        restoredMainBounds = new Rectangle(
          restoredMainBounds.X,
          restoredMainBounds.Y,
          ScaleByRatio(restoredMainBounds.Width, ratio),
          ScaleByRatio(restoredMainBounds.Height, ratio)
        );
      }

      // Rescale the size limits and an undocked web view together with the form.
      Size preMin = MinimumSize;
      Size preMax = MaximumSize;
      Size? newMin = preMin.IsEmpty ? (Size?)null : new Size(
        ScaleByRatio(preMin.Width, ratio),
        ScaleByRatio(preMin.Height, ratio)
      );
      Size? newMax = preMax.IsEmpty ? (Size?)null : new Size(
        ScaleByRatio(preMax.Width, ratio),
        ScaleByRatio(preMax.Height, ratio)
      );

      // The limits are cleared first, so the suggested bounds and the web view resize are not held
      // back by limits from the old DPI. Afterwards the rescaled limits are applied, and an empty
      // limit stays empty.
      MinimumSize = Size.Empty;
      MaximumSize = Size.Empty;

      // An empty rectangle, as passed by SyncDpiFromWindow, leaves the bounds alone; so does a
      // maximized or minimized window.
      if (!suggested.IsEmpty && WindowState == FormWindowState.Normal) {
        Bounds = suggested;
      }

      if (webView != null && webView.Dock == DockStyle.None) {
        webView.Size = new Size(
          ScaleByRatio(webView.Width, ratio),
          ScaleByRatio(webView.Height, ratio)
        );
      }

      MinimumSize = newMin.HasValue ? newMin.Value : Size.Empty;
      MaximumSize = newMax.HasValue ? newMax.Value : Size.Empty;
      HostLog("dpi changed: dpi=" + newDpi + " bounds=" + Bounds + " login=" + loginWindowMode);
      SyncWebViewRasterization();
    }

    /// <summary>
    /// The requested scale is clamped to 0.75..1.25. If the controller exposes a writable
    /// RasterizationScale, DPI is applied there and automatic monitor-scale detection is turned
    /// off. Otherwise detection stays on, and DPI is folded into ZoomFactor instead. In the main
    /// layout, zoom also takes MainFitScale. For example, at 144 DPI, 100 percent and a fit of 0.8,
    /// zoom is 0.8 with the native path and 1.2 without it.
    /// </summary>
    private void SyncWebViewRasterization() {
      try {
        if (webView == null) {
          return;
        }
        double raster = CurrentDpiScale();
        double requestedScale = uiScalePercent / 100.0;
        if (requestedScale < 0.75) {
          requestedScale = 0.75;
        }
        if (requestedScale > 1.25) {
          requestedScale = 1.25;
        }
        // The controller is reached by reflection, so missing properties are skipped; any
        // exception is logged instead of thrown.
        object oleController = TryGetWebViewController();
        bool nativeController = false;
        if (oleController != null) {
          Type controllerType = oleController.GetType();
          PropertyInfo rasterProperty = controllerType.GetProperty("RasterizationScale");
          if (rasterProperty != null && rasterProperty.CanWrite) {
            rasterProperty.SetValue(oleController, raster, null);
            nativeController = true;
          }
          PropertyInfo monitorProperty = controllerType.GetProperty("ShouldDetectMonitorScaleChanges");
          if (monitorProperty != null && monitorProperty.CanWrite) {
            monitorProperty.SetValue(oleController, !nativeController, null);
          }
        }
        double zoom = requestedScale;
        if (!compactAppMode && !loginWindowMode) {
          zoom *= MainFitScale();
        }
        webView.ZoomFactor = nativeController ? zoom : raster * zoom;
        HostLog("webview dpi sync: raster=" + (nativeController ? raster.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : "fallback") + " zoom=" + webView.ZoomFactor.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " dpi=" + windowDpi + " percent=" + uiScalePercent + " compact=" + compactAppMode);
      } catch (Exception err) {
        HostLog("webview dpi sync failed: " + DeepErrorMessage(err));
      }
    }

    /// <summary>
    /// Returns the larger of the window's DPI and the control's DeviceDpi, as a multiple of 96,
    /// never below 1.0; for example, 72 DPI gives 1.0.
    /// </summary>
    private double CurrentDpiScale() {
      double scale = Math.Max(1.0, windowDpi / 96.0);
      try {
        if (webView != null) {
          int controlDpi = webView.DeviceDpi;
          if (controlDpi > 0) {
            scale = Math.Max(scale, controlDpi / 96.0);
          }
        }
      } catch {
      }
      return scale;
    }
  }
}
