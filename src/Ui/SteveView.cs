/*
 * Builds a WPF 3D Steve figure from a skin bitmap, animates it every frame, and copies the
 * rendered viewport into MirrorImg. The skin is loaded once per process through LoadSkin, trying a
 * cache file, then jars under the versions folder, then an embedded resource, then a drawn
 * fallback. MakeAtlas and Upscale8 turn it into 8× nearest-neighbour atlases that BuildBox and
 * Face map onto boxes. Mouse moves and AiGaze only set clamped target angles. OnRendering eases
 * toward those targets, advances the arm swing, runs UpdateBodyFollow and writes the shared
 * AxisAngleRotation3D fields, which the constructor's transform tree reads. Loaded and Unloaded
 * attach and detach the input handlers and the per-frame hook as a pair.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using Bitmap = System.Drawing.Bitmap;
using Graphics = System.Drawing.Graphics;
using GraphicsUnit = System.Drawing.GraphicsUnit;
using SolidBrush = System.Drawing.SolidBrush;

namespace HugeLauncher.Ui {
  // ---- Steve 3D 表示 ----
  // スキン（キャッシュ / versions/*/*.jar / 埋め込みリソース / 内蔵描画）から Steve の 3D モデルを組み立てる。
  // マウスやコントロールへ視線を向け、クリックで腕を振る。鏡像用に描画結果を Image へ書き出す。

  internal class SteveView : Grid {
    /// <summary>
    /// Multiplier from skin pixels to atlas pixels, used by both Upscale8 and Face. Face divides by
    /// a fixed 512, which equals 64 × 8, so its UVs line up with atlases built from 64-pixel-wide
    /// skins.
    /// </summary>
    private const int SkinScale = 8;
    /// <summary>
    /// Only Acting is tested in this class: in that mode mouse moves stop steering the gaze, and
    /// clicks call SteveDirector.Cancel instead of swinging the arm.
    /// </summary>
    private SteveMode mode = SteveMode.Idle;

    // 首の回転状態（度数）。
    private readonly AxisAngleRotation3D headYaw   = new AxisAngleRotation3D(new Vector3D(0, 1, 0), 0); // 首: ヨー（左右）
    /// <summary>
    /// headXform applies this pitch before headYaw, so the head nods about its own X axis and then
    /// turns.
    /// </summary>
    private readonly AxisAngleRotation3D headPitch = new AxisAngleRotation3D(new Vector3D(1, 0, 0), 0); // 首: ピッチ（上下）
    // モデルヨー（頭先行・体は後から追従）:
    private readonly AxisAngleRotation3D modelYaw  = new AxisAngleRotation3D(new Vector3D(0, 1, 0), 0); // 全体を回すヨー
    /// <summary>
    /// Applied only to upperGroup (torso and both arms); head and legs are not twisted.
    /// </summary>
    private readonly AxisAngleRotation3D bodyTwist = new AxisAngleRotation3D(new Vector3D(0, 1, 0), 0); // 腕振り時の上半身のひねり

    // 左腕: 体のひねりに合わせて振る。右腕は腕振り用の3軸回転。
    private readonly AxisAngleRotation3D leftArmPitch = new AxisAngleRotation3D(new Vector3D(1, 0, 0), 0);
    /// <summary>
    /// These three angles are set from ComputeSwing while swingP is in 0..1, and are reset to 0
    /// when the swing ends.
    /// </summary>
    private readonly AxisAngleRotation3D armSwing = new AxisAngleRotation3D(new Vector3D(1, 0, 0), 0);
    private readonly AxisAngleRotation3D armYaw   = new AxisAngleRotation3D(new Vector3D(0, 1, 0), 0);
    private readonly AxisAngleRotation3D armRoll  = new AxisAngleRotation3D(new Vector3D(0, 0, 1), 0);

    // 目標角（クランプ済み）と現在角（毎フレーム目標へ近づける = イージング補間）
    private double targetYaw, targetPitch;
    /// <summary>
    /// 1e9 is a sentinel: the first OnRendering copies the targets straight into curYaw/curPitch,
    /// so the head does not sweep in from 0.
    /// </summary>
    private double curYaw = 1e9, curPitch; // curYaw が巨大値なら初期化待ち
    private double curBody;                // 体の追従ヨー（現在値）
    /// <summary>
    /// Also disables the ~30 fps throttle in OnRendering while it is 0 or more.
    /// </summary>
    private double swingP = -1;            // 腕振り進行度（0..1、-1 = 非動作時）
    private double swingBodyDeg;           // 現在フレームの体ひねり量
    /// <summary>
    /// Zero means no frame has run yet, so the first frame is never throttled.
    /// </summary>
    private TimeSpan lastRender = TimeSpan.Zero;
    /// <summary>
    /// Guards against subscribing twice if Loaded fires again without an Unloaded in between.
    /// </summary>
    private bool hooked;
    private Window hostWin;

    private readonly Viewport3D viewport;
    // 鏡像: 3D ビューの描画結果を画像にして表示する。
    public readonly Image MirrorImg;
    /// <summary>
    /// Also set when RenderMirror skips because glass is off, so the next idle frame redraws once.
    /// </summary>
    private bool mirrorDirty = true; // 初回は必ず鏡像を描く
    /// <summary>
    /// Environment.TickCount of the last successful mirror render. It is only compared when
    /// minGapMs is above 0.
    /// </summary>
    private int lastMirrorMs;
    /// <summary>
    /// Static, so every SteveView shares one decoded skin and the file and jar search runs at most
    /// once per process.
    /// </summary>
    private static BitmapSource cachedSkin;

    public SteveMode Mode { get { return mode; } set { mode = value; } }

    /// <summary>
    /// Stores targets only; OnRendering eases toward them. Yaw is limited to ±120° and pitch to
    /// ±35°, the same range as mouse tracking. The mode is not checked here.
    /// </summary>
    public void AiGaze(double yaw, double pitch) {
      targetYaw = Clamp(yaw, -120, 120);
      targetPitch = Clamp(pitch, -35, 35);
    }

    // AI ターン中、Steve の視線を指定コントロールへ向ける。
    public void AiGazeToControlPoint(FrameworkElement target) {
      // The size guard keeps the normalisation below from dividing by a near-zero half-width.
      if (target == null || ActualWidth < 2 || ActualHeight < 2) return;
      // TransformToAncestor throws when target is not inside the same window; that exception is
      // swallowed and the previous gaze targets stay.
      try {
        var win = Window.GetWindow(this);
        if (win == null) return;
        // Centre of the target, and the top-left of this view, both in window coordinates.
        var c = target.TransformToAncestor(win).Transform(new Point(target.ActualWidth / 2, target.ActualHeight / 2));
        var me = TransformToAncestor(win).Transform(new Point(0, 0));
        // Example: this view is 200 wide at window x=100, and the target centre is at x=350. Then
        // (350−100−100)/100 = 1.5 → 180°, which AiGaze clamps to 120°.
        double nx = (c.X - me.X - ActualWidth / 2) / (ActualWidth / 2);   // -1..1（マウス追従と同じ正規化）
        double ny = (c.Y - me.Y - ActualHeight / 2) / (ActualHeight / 2);
        AiGaze(nx * 120, ny * 35);
      } catch { }
    }

    /// <summary>
    /// Builds the whole scene once. Rotations are later changed only through the
    /// AxisAngleRotation3D fields, never by rebuilding geometry.
    /// </summary>
    public SteveView() {
      ClipToBounds = true;
      // Neither visual takes hit tests; input comes from the host window's preview events.
      // MirrorImg is not added to this Grid and is exposed for the owner to place.
      viewport = new Viewport3D { IsHitTestVisible = false };
      Children.Add(viewport);
      MirrorImg = new Image { Stretch = Stretch.Fill, IsHitTestVisible = false };

      // Placed at height 17 on +Z, looking down −Z with a 33° field of view. The figure spans y
      // 0..32 (legs 0..12, torso 12..24, head 24..32), so it is framed near its middle.
      var cam = new PerspectiveCamera(new Point3D(0, 17, 58), new Vector3D(0, 0, -1), new Vector3D(0, 1, 0), 33);
      viewport.Camera = cam;

      var skin = LoadSkin();
      var skinMat = MakeMaterial(MakeAtlas(skin, false));
      // The hat material and mesh are built only when the hat region has opaque pixels.
      bool hasHat = HasHatLayer(skin);
      var hatMat = hasHat ? MakeMaterial(MakeAtlas(skin, true)) : null;

      // 環境光 + 平行光
      var root = new Model3DGroup();
      root.Children.Add(new AmbientLight(Color.FromRgb(178, 178, 178)));
      root.Children.Add(new DirectionalLight(Color.FromRgb(114, 114, 114), new Vector3D(0.4, -0.55, -0.75)));

      // 旧形式スキン（64×32）か
      bool legacy = skin.PixelHeight == 32;
      // The head box spans local y 0..8, so both rotations pivot at the neck. The translate then
      // lifts it to y 24, the top of the torso.
      var headXform = new Transform3DGroup();
      headXform.Children.Add(new RotateTransform3D(headPitch)); // 内側: 上下
      headXform.Children.Add(new RotateTransform3D(headYaw));  // 外側: 左右
      headXform.Children.Add(new TranslateTransform3D(0, 24, 0));

      // 頭（8×8×8 + 帽子レイヤー）
      var headGeo = new MeshGeometry3D();
      // Arguments: centre (0,4,0), size 8×8×8, UV origin (0,0), and skin face sizes w=8, h=8, d=8.
      BuildBox(headGeo, 0, 4, 0, 8, 8, 8, 0, 0, 8, 8, 8);
      var headModel = new GeometryModel3D(headGeo, skinMat) { Transform = headXform };
      var headGroup = new Model3DGroup();
      headGroup.Children.Add(headModel);
      if (hasHat) {
        // One unit larger than the head on each axis, so the overlay sits just outside it. It uses
        // UV origin (32,0) and shares headXform, so it moves with the head.
        var hatGeo = new MeshGeometry3D(); BuildBox(hatGeo, 0, 4, 0, 9, 9, 9, 32, 0, 8, 8, 8);
        var hatModel = new GeometryModel3D(hatGeo, hatMat) { Transform = headXform };
        headGroup.Children.Add(hatModel);
      }

      // 右腕: 肩支点。前後振り＋捩り・反り
      var rArmGeo = new MeshGeometry3D();
      // The centre at y −5 with height 12 puts the box at −11..1, so the shoulder joint is near
      // the local origin.
      BuildBox(rArmGeo, 0, -5, 0, 4, 12, 4, 40, 16, 4, 12, 4);
      var rArmModel = new GeometryModel3D(rArmGeo, skinMat);
      var armXform = new Transform3DGroup();
      // All three rotations come before the translate, so each pivots about the shoulder. Roll is
      // applied first, then yaw, then the forward swing.
      armXform.Children.Add(new RotateTransform3D(armRoll));  // 反り（最内）
      armXform.Children.Add(new RotateTransform3D(armYaw));   // 捩り
      armXform.Children.Add(new RotateTransform3D(armSwing)); // 前後振り
      // x −6 with width 4 gives x −8..−4, just outside the torso's ±4.
      armXform.Children.Add(new TranslateTransform3D(-6, 23, 0)); // 肩へ移動
      rArmModel.Transform = armXform;

      // 胴: スキン矩形 (16,16) 8×12×4
      var torsoGeo = new MeshGeometry3D();
      // Spans y 12..24, with the arms' shoulders at 23.
      BuildBox(torsoGeo, 0, 18, 0, 8, 12, 4, 16, 16, 8, 12, 4);
      var torsoModel = new GeometryModel3D(torsoGeo, skinMat);

      // 左腕: 旧形式は右腕の UV (40,16)、新形式は (32,48)
      var lArmGeo = new MeshGeometry3D();
      BuildBox(lArmGeo, 0, -5, 0, 4, 12, 4, legacy ? 40 : 32, legacy ? 16 : 48, 4, 12, 4);
      var lArmModel = new GeometryModel3D(lArmGeo, skinMat);
      var lArmXform = new Transform3DGroup();
      // Only pitches, by swingBodyDeg; it has no roll or yaw like the right arm.
      lArmXform.Children.Add(new RotateTransform3D(leftArmPitch));
      lArmXform.Children.Add(new TranslateTransform3D(6, 23, 0));
      lArmModel.Transform = lArmXform;

      // 脚: 右足 (0,16)、左足は旧形式 (0,16) / 新形式 (16,48)
      var legsGeo = new MeshGeometry3D();
      // Both legs share one mesh without a transform, so they never animate. They sit at x ±2 and
      // span y 0..12.
      BuildBox(legsGeo, -2, 6, 0, 4, 12, 4, 0, 16, 4, 12, 4);
      BuildBox(legsGeo, 2, 6, 0, 4, 12, 4, legacy ? 0 : 16, legacy ? 16 : 48, 4, 12, 4);
      var legsModel = new GeometryModel3D(legsGeo, skinMat);

      // 上半身（胴・両腕）は体のひねりで回す
      var upperGroup = new Model3DGroup();
      upperGroup.Children.Add(torsoModel);
      upperGroup.Children.Add(rArmModel);
      upperGroup.Children.Add(lArmModel);
      // The twist rotates about the Y axis through the world origin, which is the torso's centre
      // line.
      upperGroup.Transform = new RotateTransform3D(bodyTwist);

      // モデルヨー: 体全体の向き
      var body = new Model3DGroup();
      body.Children.Add(headGroup);
      body.Children.Add(upperGroup);
      body.Children.Add(legsModel);
      // Turns the whole figure, head included. headYaw is set to curYaw − curBody, so the head's
      // world yaw ends up as curYaw.
      body.Transform = new RotateTransform3D(modelYaw);
      root.Children.Add(body);
      var mv = new ModelVisual3D();
      mv.Content = root;
      viewport.Children.Add(mv);

      Loaded += OnLoaded;
      Unloaded += OnUnloaded;
      // RenderMirror(0) means no throttling here.
      SizeChanged += (s, e) => RenderMirror(0); // サイズ変更時に鏡像を描き直す
    }

    // 3D ビューを画像化して鏡像用 Image へ入れる。minGapMs 以内の再描画は間引く。
    private void RenderMirror(int minGapMs) {
      // Glass.On false: nothing is drawn, and the dirty flag makes OnRendering's idle path draw
      // once when it returns.
      if (!Glass.On) { mirrorDirty = true; return; } // ガラスOFF: 再描画をスキップ
      if (minGapMs > 0 && Environment.TickCount - lastMirrorMs < minGapMs) return;
      int w = (int)Math.Round(ActualWidth), h = (int)Math.Round(ActualHeight);
      // Below 8 px per side no bitmap is made.
      if (w < 8 || h < 8) return;
      // A failure leaves mirrorDirty unchanged, so while it stays true, a later idle frame tries
      // again.
      try {
        // 96 DPI makes bitmap pixels equal to the control's DIP size.
        var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(viewport);
        // Frozen, so the Image can hold it without further change tracking.
        rtb.Freeze();
        MirrorImg.Source = rtb;
        mirrorDirty = false;
        lastMirrorMs = Environment.TickCount;
      } catch { /* 描画不能でも起動を止めない */ }
    }
    // 鏡像を即時に描き直す
    public void RefreshMirror() { RenderMirror(0); }

    private void OnLoaded(object sender, RoutedEventArgs e) {
      if (hooked) return;
      hooked = true;
      // Listens on the whole window in the preview (tunnelling) phase, so the pointer is tracked
      // and clicks are seen anywhere in the window. After this, the view subscribes to the static
      // CompositionTarget.Rendering, which fires once per composed frame.
      var w = Window.GetWindow(this);
      hostWin = w;
      if (w != null) {
        w.PreviewMouseMove += OnMouseMove;
        w.PreviewMouseLeftButtonDown += OnMouseDown;
      }
      // 毎フレームの描画に同期して姿勢を更新する
      CompositionTarget.Rendering += OnRendering;
    }
    /// <summary>
    /// Uses the window saved at Loaded, because GetWindow may no longer find it once the view is
    /// removed. Resetting hooked lets a later Loaded subscribe again.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e) {
      var w = hostWin ?? Window.GetWindow(this);
      hooked = false; hostWin = null;
      if (w != null) {
        w.PreviewMouseMove -= OnMouseMove;
        w.PreviewMouseLeftButtonDown -= OnMouseDown;
      }
      // The Rendering event is static, so without this removal the view would keep being updated
      // after it leaves the tree.
      CompositionTarget.Rendering -= OnRendering;
    }

    private void OnMouseMove(object sender, System.Windows.Input.MouseEventArgs e) {
      if (mode == SteveMode.Acting) return; // AI ターン中は AI が視線を管理する
      if (ActualWidth < 2 || ActualHeight < 2) return;
      // The position is relative to this view, so the pointer can be outside it. Example: at the
      // right edge nx=1 → yaw 120°; farther right is clamped to 120°.
      var p = e.GetPosition(this);
      double nx = (p.X - ActualWidth / 2) / (ActualWidth / 2);
      double ny = (p.Y - ActualHeight / 2) / (ActualHeight / 2);
      // -1..1 正規化 → 目標角（クランプ済み）。実角は OnRendering で滑らかに補間する。
      targetYaw = Clamp(nx * 120, -120, 120);
      targetPitch = Clamp(ny * 35, -35, 35);
    }
    /// <summary>
    /// Marking the preview event handled in Acting mode stops the click from reaching the control
    /// under the pointer. In other modes every left press in the window swings the arm.
    /// </summary>
    private void OnMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
      // AI ターン中のクリックは行動をキャンセル、それ以外は腕を振る
      if (mode == SteveMode.Acting) { e.Handled = true; HugeLauncher.Ai.SteveDirector.Cancel(); }
      else Swing();
    }

    /// <summary>
    /// Setting swingP to 0 restarts the swing even mid-way. With animations off there is no swing
    /// at all.
    /// </summary>
    public void Swing() {
      if (!ThemeManager.AnimOn) return;
      swingP = 0; // 0..1 で腕振りを進める（OnRendering で駆動）
    }

    // 振り進行度 p（0..1）からそのフレームの姿勢を算出（度数）。
    private static void ComputeSwing(double p, out double rx, out double ry, out double rz, out double bd) {
      // p=0 and p=1 both give 0 for every output, so a swing starts and ends at rest. 57.29578
      // converts radians to degrees. Example p=0.5: e=0.9375, ang≈0.195 → rx≈−43.5°; bd≈+11.0°,
      // ry≈22.1°, rz≈22.9°.
      double e = 1 - Math.Pow(1 - p, 4);                       // 0→1 イーズアウト
      double ang = Math.Sin(e * Math.PI);                       // 前方スイング
      rx = -(ang * 1.2 + Math.Sin(p * Math.PI) * 0.525) * 57.29578;
      bd = -Math.Sin(Math.Sqrt(p) * Math.PI * 2) * 0.2 * 57.29578;
      ry = bd * 2;
      rz = Math.Sin(p * Math.PI) * 0.4 * 57.29578;
    }

    // 毎フレームの姿勢更新ループ
    private void OnRendering(object sender, EventArgs e) {
      // ウィンドウ最小化中は更新しない
      if (hostWin != null && hostWin.WindowState == WindowState.Minimized) return;

      // 腕振り中以外は約30fpsに間引く
      var args = e as RenderingEventArgs;
      // Without RenderingEventArgs, now equals lastRender, which skips the throttle and gives a
      // fixed 0.016 s step.
      TimeSpan now = args != null ? args.RenderingTime : lastRender;
      // When not swinging, frames under 33 ms after the last handled one are skipped, giving about
      // 30 updates per second.
      if (swingP < 0 && lastRender != TimeSpan.Zero && (now - lastRender).TotalMilliseconds < 33) return;
      double dt = args != null ? (now - lastRender).TotalSeconds : 0.016;
      lastRender = now;
      // Gaps over 0.2 s, for example after un-minimising, become 0.016 s, so easing and swings do
      // not jump.
      if (dt <= 0 || dt > 0.2) dt = 0.016;

      // 腕振りの進行: 0.3 秒（速度設定で伸縮）
      if (swingP >= 0) {
        // The speed is floored at 0.05, so a swing lasts at most 6 s. Example: speed 2 → 0.15 s,
        // about 9 frames at 60 fps.
        double dur = 0.3 / Math.Max(0.05, ThemeManager.Speed);
        swingP += dt / dur;
        if (swingP >= 1) {
          // Ending the swing clears the torso twist and all three arm angles, leaving the arm
          // exactly at rest.
          swingP = -1; swingBodyDeg = 0;
          armSwing.Angle = 0; armYaw.Angle = 0; armRoll.Angle = 0;
        } else {
          double rx, ry, rz, bd;
          ComputeSwing(swingP, out rx, out ry, out rz, out bd);
          armSwing.Angle = rx; armYaw.Angle = ry; armRoll.Angle = rz;
          swingBodyDeg = bd;
        }
      }

      // 角度のイージング補間: 目標へ近づける。アニメOFFなら直接代入。
      if (curYaw > 1e8) { curYaw = targetYaw; curPitch = targetPitch; } // 初回は目標角で初期化
      // At 30 fps, dt≈0.033 → k≈0.33, so each frame covers a third of the remaining gap. With
      // animations off, k=1 snaps to the target.
      double k = ThemeManager.AnimOn ? Math.Min(1, dt * 10) : 1;
      double ny = curYaw + (targetYaw - curYaw) * k;
      double np = curPitch + (targetPitch - curPitch) * k;
      if (Math.Abs(ny - targetYaw) < 0.05) ny = targetYaw; // 微小残差は切り捨て（CPU低減）
      if (Math.Abs(np - targetPitch) < 0.05) np = targetPitch;
      // True when nothing moved, no swing is running, and the body is within the 50° follow zone
      // (plus slack). Such frames write no rotations and only flush a pending mirror redraw.
      bool same = (ny == curYaw && np == curPitch && swingP < 0 && Math.Abs(WrapDeg(curYaw - curBody)) <= 50.05); // 体の追従が残っていれば続ける
      if (same) { if (mirrorDirty) RenderMirror(0); return; }
      curYaw = ny; curPitch = np;

      // 体の追従: 頭のヨーが体の向きから50°を超えたら、その分だけ体を頭へ寄せる。
      // 頭と体の差は ±75° で打ち切る。体は頭より遅れて追いつくため、頭先行に見える。
      UpdateBodyFollow(dt);

      modelYaw.Angle = curBody;
      bodyTwist.Angle = swingBodyDeg;  // 腕振り時の上半身ひねり
      leftArmPitch.Angle = swingBodyDeg; // 左腕も体ひねりに合わせて振る
      // 首: 体に対する回転量（頭先行）
      headYaw.Angle = curYaw - curBody;
      headPitch.Angle = curPitch;
      // Every frame that changes the pose re-renders the mirror.
      RenderMirror(0);
    }

    /// <summary>
    /// Example: curYaw 100, curBody 0, dt 0.033. diff=100, extra=50, and the factor 1−e^−0.15≈0.139
    /// moves the body by about 7° to 7. The ±75° limit then forces curBody=25 at once.
    /// </summary>
    private void UpdateBodyFollow(double dt) {
      // 体と頭の向きの差が ±50° を超えたら、超えた分だけ体を進める。
      double diff = WrapDeg(curYaw - curBody);
      double extra = diff > 50 ? diff - 50 : (diff < -50 ? diff + 50 : 0);
      if (extra != 0) curBody += extra * (1 - Math.Exp(-4.5 * dt)); // すぐは追いつけないので体が遅れて追う
      double limited = Clamp(WrapDeg(curYaw - curBody), -75, 75);   // 頭と体の差の上限
      curBody = curYaw - limited;
    }

    /// <summary>
    /// C# % keeps the dividend's sign, so both branches are needed. 190 → −170, −190 → 170. The
    /// result is in [−180, 180).
    /// </summary>
    private static double WrapDeg(double a) {
      // -180..180 へ正規化
      a = a % 360;
      if (a >= 180) a -= 360;
      if (a < -180) a += 360;
      return a;
    }

    /// <summary>
    /// Returns lo when v &lt; lo and hi when v &gt; hi; bounds are inclusive.
    /// </summary>
    private static double Clamp(double v, double lo, double hi) { return v < lo ? lo : (v > hi ? hi : v); }

    // 立方体の6面を、スキンの UV レイアウト（(tx,ty) 起点、w×h×d）で敷く
    private static void BuildBox(MeshGeometry3D m, double cx, double cy, double cz,
        double sx, double sy, double sz, int tx, int ty, int w, int h, int d) {
      // Faces are added in this order: front (+Z), back (−Z), west (−X), east (+X), top and
      // bottom. Their UV rectangles follow the skin's unfolded layout around (tx, ty). Example for
      // the head, with tx=0, d=8, w=8: the front is at (8,8), the back at (24,8) and the top at
      // (8,0).
      double hx = sx / 2, hy = sy / 2, hz = sz / 2;
      Face(m, P(cx - hx, cy + hy, cz + hz), P(cx + hx, cy + hy, cz + hz), P(cx + hx, cy - hy, cz + hz), P(cx - hx, cy - hy, cz + hz), tx + d, ty + d, w, h);
      Face(m, P(cx + hx, cy + hy, cz - hz), P(cx - hx, cy + hy, cz - hz), P(cx - hx, cy - hy, cz - hz), P(cx + hx, cy - hy, cz - hz), tx + 2 * d + w, ty + d, w, h);
      Face(m, P(cx - hx, cy + hy, cz - hz), P(cx - hx, cy + hy, cz + hz), P(cx - hx, cy - hy, cz + hz), P(cx - hx, cy - hy, cz - hz), tx, ty + d, d, h);
      Face(m, P(cx + hx, cy + hy, cz + hz), P(cx + hx, cy + hy, cz - hz), P(cx + hx, cy - hy, cz - hz), P(cx + hx, cy - hy, cz + hz), tx + d + w, ty + d, d, h);
      Face(m, P(cx - hx, cy + hy, cz - hz), P(cx + hx, cy + hy, cz - hz), P(cx + hx, cy + hy, cz + hz), P(cx - hx, cy + hy, cz + hz), tx + d, ty, w, d);
      Face(m, P(cx - hx, cy - hy, cz + hz), P(cx + hx, cy - hy, cz + hz), P(cx + hx, cy - hy, cz - hz), P(cx - hx, cy - hy, cz - hz), tx + d + w, ty, w, d);
    }

    private static Point3D P(double x, double y, double z) { return new Point3D(x, y, z); }

    // u,v,w,h はスキン座標系。テクスチャは8倍拡大済み（512×512）として UV を割り当てる。
    private static void Face(MeshGeometry3D m, Point3D tl, Point3D tr, Point3D br, Point3D bl,
        double u, double v, double w, double h) {
      // Appends 4 new vertices per face, so no vertices are shared and each face keeps a flat
      // normal and its own UVs.
      int index = m.Positions.Count;
      m.Positions.Add(tl); m.Positions.Add(tr); m.Positions.Add(br); m.Positions.Add(bl);
      // For the front face, (0,−1,0) × (1,0,0) = (0,0,1), which points outward.
      Vector3D n = Vector3D.CrossProduct(bl - tl, tr - tl);
      n.Normalize();
      for (int i = 0; i < 4; i++) m.Normals.Add(n);
      // 1ピクセルぶん内側をサンプリングし、隣接面の色のにじみを防ぐ
      double pw = 512, ph = 512; // 最終テクスチャ解像度（Upscale8: 64×8 = 512）
      // Each edge is inset by one atlas pixel, a 1/8 skin pixel. Example for the head front (u=8,
      // w=8): su0=65/512≈0.127 and su1=127/512≈0.248.
      double su0 = (u * SkinScale + 1) / pw;
      double su1 = ((u + w) * SkinScale - 1) / pw;
      double sv0 = (v * SkinScale + 1) / ph;
      double sv1 = ((v + h) * SkinScale - 1) / ph;
      m.TextureCoordinates.Add(new Point(su0, sv0));
      m.TextureCoordinates.Add(new Point(su1, sv0));
      m.TextureCoordinates.Add(new Point(su1, sv1));
      m.TextureCoordinates.Add(new Point(su0, sv1));
      // Triangles tl-bl-br and tl-br-tr wind counter-clockwise when seen from outside, which WPF
      // renders as the front side.
      m.TriangleIndices.Add(index); m.TriangleIndices.Add(index + 3); m.TriangleIndices.Add(index + 2);
      m.TriangleIndices.Add(index); m.TriangleIndices.Add(index + 2); m.TriangleIndices.Add(index + 1);
    }

    // ---- スキン（キャッシュ -> 導入済みクライアント jar -> 埋め込みリソース -> 内蔵描画） ----

    public static BitmapSource LoadSkin() {
      // The first call does the file and jar work; later calls return the shared bitmap.
      if (cachedSkin != null) return cachedSkin;
      cachedSkin = LoadSkinCore();
      return cachedSkin;
    }

    private static BitmapSource LoadSkinCore() {
      try {
        string cached = Path.Combine(Paths.LauncherDir, "cache", "steve.png");
        // A cached file that fails to decode throws here, and the outer catch sends control
        // straight to the drawn fallback.
        if (File.Exists(cached)) return LoadPng(File.ReadAllBytes(cached));
        // 導入済みクライアント jar から取り出し、キャッシュへ保存する
        byte[] fromJar = ExtractSkinFromJars();
        if (fromJar != null) {
          // Failing to write the cache is ignored; the jar bytes are still used.
          try { Directory.CreateDirectory(Path.GetDirectoryName(cached)); File.WriteAllBytes(cached, fromJar); } catch { }
          return LoadPng(fromJar);
        }
        byte[] fromRes = LoadEmbeddedSkin();
        if (fromRes != null) return LoadPng(fromRes);
      } catch { }
      return MakeFallbackSkin();
    }

    private static byte[] LoadEmbeddedSkin() {
      try {
        var asm = Assembly.GetExecutingAssembly();
        // Looked up by the manifest resource name "stevepng"; returns null when it is absent.
        using (var ms = asm.GetManifestResourceStream("stevepng")) {
          if (ms == null) return null;
          using (var copy = new MemoryStream()) { ms.CopyTo(copy); return copy.ToArray(); }
        }
      } catch { return null; }
    }

    /// <summary>
    /// Within each jar the "wide" path is tried first. The first jar holding either entry wins, and
    /// jars that fail to open are skipped.
    /// </summary>
    private static byte[] ExtractSkinFromJars() {
      string[] entries = {
        "assets/minecraft/textures/entity/player/wide/steve.png",
        "assets/minecraft/textures/entity/steve.png"
      };
      string[] jars;
      // Searches every subfolder; a missing folder gives an empty list.
      try { jars = Directory.Exists(Paths.VersionsDir) ? Directory.GetFiles(Paths.VersionsDir, "*.jar", SearchOption.AllDirectories) : new string[0]; }
      catch { return null; }
      foreach (string jar in jars) {
        try {
          using (var zip = ZipFile.OpenRead(jar)) {
            foreach (string entry in entries) {
              var e = zip.GetEntry(entry);
              if (e == null) continue;
              using (var s = e.Open())
              using (var ms = new MemoryStream()) { s.CopyTo(ms); return ms.ToArray(); }
            }
          }
        } catch { }
      }
      return null;
    }

    private static BitmapSource LoadPng(byte[] bytes) {
      var bmp = new BitmapImage();
      bmp.BeginInit();
      // OnLoad decodes the whole stream during EndInit, so the MemoryStream is not needed
      // afterwards.
      bmp.CacheOption = BitmapCacheOption.OnLoad;
      bmp.StreamSource = new MemoryStream(bytes);
      bmp.EndInit();
      bmp.Freeze();
      return bmp;
    }

    private static DiffuseMaterial MakeMaterial(BitmapSource atlas) {
      // Absolute units with a 0..1 viewport make texture coordinates map to the whole image,
      // rather than to the bounds of each mesh's UVs.
      var dm = new DiffuseMaterial(new ImageBrush(atlas) { ViewportUnits = BrushMappingMode.Absolute, Viewport = new Rect(0, 0, 1, 1) });
      dm.Freeze();
      return dm;
    }

    // 帽子レイヤー領域 (32..56, 0..16) に不透明な画素があるか
    private static bool HasHatLayer(BitmapSource skin) {
      // Checks x 32..55 and y 0..15 for alpha ≥ 128.
      if (skin.PixelWidth < 56 || skin.PixelHeight < 16) return false;
      var conv = new FormatConvertedBitmap(skin, PixelFormats.Bgra32, null, 0);
      int sw = conv.PixelWidth;
      var pix = new byte[sw * conv.PixelHeight * 4];
      conv.CopyPixels(pix, sw * 4, 0);
      for (int y = 0; y < 16; y++)
      for (int x = 32; x < 56; x++) {
        if (pix[(y * sw + x) * 4 + 3] >= 128) return true; // 帽子レイヤーに描画あり
      }
      return false;
    }

    private static BitmapSource MakeAtlas(BitmapSource skin, bool hatLayer) {
      // A 64×32 skin becomes 64×64. The added rows stay zero (transparent), because CopyPixels
      // fills only the source's rows.
      int sw = skin.PixelWidth, sh = Math.Max(skin.PixelHeight, sw); // 旧形式（64×32）は下に空行を足して正方形に（Face の UV は 512×512 前提）
      var conv = new FormatConvertedBitmap(skin, PixelFormats.Bgra32, null, 0);
      var pix = new byte[sw * sh * 4];
      conv.CopyPixels(pix, sw * 4, 0);

      // 可視判定: hat レイヤー用は (32..56)x16 領域の不透過画素、通常用は アルファ > 0 の画素
      var mask = new bool[sw * sh];
      // The normal atlas counts any non-zero alpha as visible. The hat atlas keeps only opaque
      // pixels inside its region.
      for (int y = 0; y < sh; y++)
      for (int x = 0; x < sw; x++) {
        int i = y * sw + x;
        if (hatLayer) {
          bool inHatRegion = (x >= 32 && x < 56 && y < 16);
          mask[i] = inHatRegion && pix[i * 4 + 3] >= 128;
        } else {
          mask[i] = pix[i * 4 + 3] > 0;
        }
      }

      // 色の拡張に使う可視フラグ
      var soft = (bool[])mask.Clone();

      // 非可視ピクセルへ4近傍の可視色を最大16回まで拡げる（パディング）。
      for (int iter = 0; iter < 16; iter++) {
        var growth = new List<int>();
        for (int y = 0; y < sh; y++)
        for (int x = 0; x < sw; x++) {
          int i = y * sw + x;
          if (soft[i]) continue;
          int src = -1;
          if (x > 0 && soft[i - 1]) src = i - 1;
          else if (x < sw - 1 && soft[i + 1]) src = i + 1;
          else if (y > 0 && soft[i - sw]) src = i - sw;
          else if (y < sh - 1 && soft[i + sw]) src = i + sw;
          if (src < 0) continue;
          pix[i * 4] = pix[src * 4];
          pix[i * 4 + 1] = pix[src * 4 + 1];
          pix[i * 4 + 2] = pix[src * 4 + 2];
          growth.Add(i);
        }
        if (growth.Count == 0) break;
        foreach (var idx in growth) soft[idx] = true;
      }

      for (int i = 0; i < sw * sh; i++) {
        // The body atlas becomes fully opaque. In the hat atlas only mask pixels stay opaque, so
        // only the padded colour remains under transparent texels.
        pix[i * 4 + 3] = hatLayer ? (mask[i] ? (byte)255 : (byte)0) : (byte)255;
      }
      var enriched = BitmapSource.Create(sw, sh, 96, 96, PixelFormats.Bgra32, null, pix, sw * 4);
      enriched.Freeze();

      // 8倍ニアレスト拡大。帽子レイヤー以外は不透明な Bgr24 にする。
      BitmapSource upscaled = Upscale8(enriched);
      if (hatLayer) return upscaled; // 帽子レイヤーは透過を残す
      // Bgr24 drops the alpha channel entirely from the body texture.
      var bgr = new FormatConvertedBitmap(upscaled, PixelFormats.Bgr24, null, 0);
      bgr.Freeze();
      return bgr;
    }

    private static BitmapSource Upscale8(BitmapSource skin) {
      int sw = skin.PixelWidth, sh = skin.PixelHeight;
      var conv = new FormatConvertedBitmap(skin, PixelFormats.Bgra32, null, 0);
      var src = new Bitmap(sw, sh, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
      var data = src.LockBits(new System.Drawing.Rectangle(0, 0, sw, sh), System.Drawing.Imaging.ImageLockMode.WriteOnly, src.PixelFormat);
      // GDI+'s 32bpp ARGB is stored in memory as B,G,R,A, matching the Bgra32 source, so the bytes
      // copy directly.
      conv.CopyPixels(Int32Rect.Empty, data.Scan0, data.Height * data.Stride, data.Stride);
      src.UnlockBits(data);
      var dst = new Bitmap(sw * SkinScale, sh * SkinScale, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
      using (var g = Graphics.FromImage(dst)) {
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
        // The Half offset makes each source pixel fill exactly one 8×8 block, without a half-pixel
        // shift.
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
        g.DrawImage(src, new System.Drawing.Rectangle(0, 0, dst.Width, dst.Height), new System.Drawing.Rectangle(0, 0, sw, sh), GraphicsUnit.Pixel);
      }
      src.Dispose();
      using (var ms = new MemoryStream()) {
        dst.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        dst.Dispose();
        // Round-trips through PNG to turn the GDI+ bitmap into a frozen WPF BitmapSource.
        return LoadPng(ms.ToArray());
      }
    }

    private static BitmapSource MakeFallbackSkin() {
      // Draws a 64×64 skin in the same layout BuildBox reads. The hat region stays transparent, so
      // HasHatLayer returns false for it.
      var bmp = new Bitmap(64, 64);
      var skin = System.Drawing.Color.FromArgb(197, 142, 104);
      var hair = System.Drawing.Color.FromArgb(59, 40, 24);
      var shirt = System.Drawing.Color.FromArgb(0, 168, 168);   // シャツ
      var jeans = System.Drawing.Color.FromArgb(58, 58, 178);
      var shoe = System.Drawing.Color.FromArgb(120, 120, 120);
      using (var g = Graphics.FromImage(bmp)) {
        g.Clear(System.Drawing.Color.Transparent);
        Box(g, 0, 0, 8, 8, 8, hair, hair, hair, hair, hair, hair); // 頭
        FaceRect(g, 8, 8, 8, 8, skin);                              // 正面: 顔
        // Painted over the top two rows of the face drawn above.
        FaceRect(g, 8, 8, 8, 2, hair);                              // 髪（上から 2px）
        // 目
        FaceRect(g, 9, 12, 2, 1, System.Drawing.Color.White);
        FaceRect(g, 13, 12, 2, 1, System.Drawing.Color.White);
        FaceRect(g, 10, 12, 1, 1, System.Drawing.Color.FromArgb(74, 58, 140));
        FaceRect(g, 13, 12, 1, 1, System.Drawing.Color.FromArgb(74, 58, 140));
        Box(g, 16, 16, 8, 12, 4, shirt, shirt, shirt, shirt, shirt, shirt); // 胴
        Limb(g, 40, 16, shirt, skin);                               // 右腕
        Limb(g, 32, 48, shirt, skin);                               // 左腕
        Leg(g, 0, 16, jeans, shoe);                                 // 右足
        Leg(g, 16, 48, jeans, shoe);                                // 左足
      }
      using (var ms = new MemoryStream()) {
        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        bmp.Dispose();
        return LoadPng(ms.ToArray());
      }
    }
    private static void FaceRect(Graphics g, int x, int y, int w, int h, System.Drawing.Color c) { using (var b = new SolidBrush(c)) g.FillRectangle(b, x, y, w, h); }
    /// <summary>
    /// Paints the six rectangles in the same layout and order as BuildBox's faces.
    /// </summary>
    private static void Box(Graphics g, int tx, int ty, int w, int h, int d, System.Drawing.Color front, System.Drawing.Color back, System.Drawing.Color west, System.Drawing.Color east, System.Drawing.Color top, System.Drawing.Color bottom) {
      FaceRect(g, tx + d, ty + d, w, h, front);
      FaceRect(g, tx + 2 * d + w, ty + d, w, h, back);
      FaceRect(g, tx, ty + d, d, h, west);
      FaceRect(g, tx + d + w, ty + d, d, h, east);
      FaceRect(g, tx + d, ty, w, d, top);
      FaceRect(g, tx + d + w, ty, w, d, bottom);
    }
    // 腕: 肌色の箱に、側面上部の袖を重ねる
    private static void Limb(Graphics g, int tx, int ty, System.Drawing.Color sleeve, System.Drawing.Color skin) {
      Box(g, tx, ty, 4, 12, 4, skin, skin, skin, skin, sleeve, skin);
      for (int face = 0; face < 6; face++) {
        // Paints rows ty+4..ty+7, the top 4 rows of the four side faces, as sleeve; face 4 ends
        // the loop.
        int faceTx = tx, faceTy = ty + 4, faceW = 0;
        if (face == 0) { faceTx = tx + 4; faceW = 4; }   // 前面
        else if (face == 1) { faceTx = tx + 12; faceW = 4; } // 背面
        else if (face == 2) { faceTx = tx; faceW = 4; } // 西面
        else if (face == 3) { faceTx = tx + 8; faceW = 4; } // 東面
        else break;
        FaceRect(g, faceTx, faceTy, faceW, 4, sleeve);
      }
    }
    private static void Leg(Graphics g, int tx, int ty, System.Drawing.Color pants, System.Drawing.Color shoe) {
      Box(g, tx, ty, 4, 12, 4, pants, pants, pants, pants, pants, shoe);
      int[] sx = { tx + 4, tx + 12, tx + 0, tx + 8 };
      // Rows ty+14 and ty+15 are the bottom two rows of each side face, which start at ty+4 and
      // are 12 tall.
      for (int i = 0; i < 4; i++) FaceRect(g, sx[i], ty + 14, 4, 2, shoe);
    }
  }
}
