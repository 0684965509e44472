/*
 * A windowed Direct3D wall-ball game in which the form builds the device, meshes, materials, input
 * device and sound buffers in its constructor, and Run hooks Application.Idle so that, while no
 * window message is pending, frames alternate between animate and render. animate measures elapsed
 * time, moves the paddle from a force-feedback joystick or the mouse, advances the ball, and
 * bounces it off the left, top and bottom walls and the paddle, playing a sound and a force pulse
 * on hits. render places the camera from the field of view, then draws walls, paddle and textured
 * ball, and darkens surfaces with projected ball shadows. Activation sets a flag that animate uses
 * to reacquire the input device; deactivation releases it.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectInput;
using Microsoft.DirectX.DirectSound;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace Plonk {
  public class Game : Form {
    /// <summary>
    /// width is the thickness of walls and paddle, and depth is the z extent of every box; render
    /// also uses depth to push the camera behind the front faces.
    /// </summary>
    private const float width = 0.1f, depth = 5;
    private const float paddleHeight = 0.5f, ballRadius = 0.1f, epsilon = 0.01f;
    /// <summary>
    /// Distance at which a shadow has faded completely; drawSingleShadow maps 0 to 0.2 onto gray 0
    /// to 255.
    /// </summary>
    private const float shadowRange = 0.2f; // range of ball shadows

    private readonly Vector3 rotationAxis;
    /// <summary>
    /// 2.0943952 is 2π/3, so the ball completes one turn every 3 seconds.
    /// </summary>
    private const float rotationSpeed = 2.0943952f; // radians per second

    // timing
    private bool useHighResTimer;     // is high-res timer available?
    /// <summary>
    /// Only one of the two timing state pairs is used, chosen by useHighResTimer.
    /// </summary>
    private long timerFreq;           // high-res ticks per second
    private long oldTimerCount;       // high res ticks: old time
    private DateTime oldTime;         // DateTime: old time
    /// <summary>
    /// Both Win32 calls return zero on failure; a zero from QueryPerformanceFrequency means no
    /// high-resolution counter exists.
    /// </summary>
    [DllImport("kernel32.dll")] private static extern short QueryPerformanceCounter(ref long x);
    [DllImport("kernel32.dll")] private static extern short QueryPerformanceFrequency(ref long x);

    private float fieldOfView; // field of view in y-direction, in radians
    private Vector2 camera; // camera translation parallel to screen plane

    // Direct3D device, scene elements
    private Microsoft.DirectX.Direct3D.Device device;
    /// <summary>
    /// All positions and velocities lie in the playing plane z = 0, whose walls sit near ±1.
    /// </summary>
    private Vector2 ballPosition, ballVelocity, paddlePosition, oldPaddlePosition, paddleVelocity;
    private float rotationAngle;                   // current rotation angle of ball
    private Mesh wallHorizontal, wallVertical, paddle, ball;
    private Material wallMaterial, paddleMaterial, ballMaterial;
    private Texture ballTexture;

    // input devices and force-feedback effects
    private Microsoft.DirectX.DirectInput.Device input;
    /// <summary>
    /// useFFJoystick is true only when a force-feedback joystick was found, and only then are
    /// forceEffect and forceEffectObject created.
    /// </summary>
    private bool useFFJoystick; Microsoft.DirectX.DirectInput.Effect forceEffect; EffectObject forceEffectObject;
    /// <summary>
    /// OnActivated sets hasToAcquire, animate then tries Acquire each frame until it succeeds, and
    /// isAcquired gates polling.
    /// </summary>
    private bool isAcquired, hasToAcquire;

    // sound buffers
    private Microsoft.DirectX.DirectSound.Device audio;
    private SecondaryBuffer wallSound, paddleSound;

    public Game() {
      Text = "Plonk";
      ClientSize = new Size(640, 480);
      // Opaque stops WinForms from erasing the background, so only Direct3D draws the client area.
      SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.Opaque, true); // Direct3D paints
      rotationAxis = new Vector3(1, 1, 0);
      fieldOfView = (float)Math.PI / 4;
      ballPosition = new Vector2(-0.5f, 0);
      ballVelocity = new Vector2(0.8f, 0.6f);
      // Starting both at the same point makes the first computed paddle velocity zero.
      paddlePosition = oldPaddlePosition = new Vector2(1, 0);

      // timing
      useHighResTimer = QueryPerformanceFrequency(ref timerFreq) != 0;
      if (useHighResTimer) QueryPerformanceCounter(ref oldTimerCount);
      else oldTime = DateTime.Now;

      // Direct3D device, scene elements
      PresentParameters presentParams = new PresentParameters();
      presentParams.Windowed = true;
      presentParams.SwapEffect = SwapEffect.Discard;
      presentParams.EnableAutoDepthStencil = true;
      presentParams.AutoDepthStencilFormat = DepthFormat.D16;
      // reset is called directly right after, because DeviceReset fires only on later resets,
      // which drop the light and render-state settings.
      device = new Microsoft.DirectX.Direct3D.Device(0, DeviceType.Hardware, this, CreateFlags.SoftwareVertexProcessing, presentParams);
      device.DeviceReset += new EventHandler(reset);
      reset(device, null);
      // The horizontal walls are 2.2 wide, spanning x from -1.1 to 1.1, which is also the range
      // animate uses for top and bottom bounces.
      wallHorizontal = Mesh.Box(device, 2.2f, width, depth);
      wallVertical = Mesh.Box(device, width, 2, depth);
      paddle = Mesh.Box(device, width, paddleHeight, depth);
      ball = Mesh.Sphere(device, ballRadius, 24, 24);
      wallMaterial = material(Color.SteelBlue);
      paddleMaterial = material(Color.Orange);
      ballMaterial = material(Color.White);
      // A missing file throws here, and Main shows the exception message.
      ballTexture = TextureLoader.FromFile(device, "ball.png");

      // input devices: the first force-feedback joystick, else the mouse
      foreach (DeviceInstance instance in Manager.GetDevices(DeviceClass.GameControl, EnumDevicesFlags.AttachedOnly | EnumDevicesFlags.ForceFeedback)) {
        input = new Microsoft.DirectX.DirectInput.Device(instance.InstanceGuid);
        input.SetDataFormat(DeviceDataFormat.Joystick);
        // Axes report -10000 to 10000; animate scales by 0.0001, giving a paddle range of ±1
        // before clamping.
        input.Properties.SetRange(ParameterHow.ByDevice, 0, new InputRange(-10000, 10000));
        useFFJoystick = true;
        break;
      }
      if (!useFFJoystick) {
        input = new Microsoft.DirectX.DirectInput.Device(SystemGuid.Mouse);
        input.SetDataFormat(DeviceDataFormat.Mouse);
      }
      // Exclusive foreground access means the device can only be acquired while the window is
      // active, hence the acquire and release in OnActivated and OnDeactivate.
      input.SetCooperativeLevel(this, CooperativeLevelFlags.Exclusive | CooperativeLevelFlags.Foreground);
      if (useFFJoystick) { // constant force, direction set on each paddle hit
        forceEffect = new Microsoft.DirectX.DirectInput.Effect();
        forceEffect.Flags = EffectFlags.Polar | EffectFlags.ObjectOffsets;
        // 200000 microseconds is 0.2 seconds of force per hit.
        forceEffect.Duration = 200000; // microseconds
        forceEffect.Constant.Magnitude = 10000;
        forceEffect.SetAxes(new int[] { (int)JoystickOffset.X, (int)JoystickOffset.Y });
        // The direction starts at zero; each paddle hit in animate overwrites it.
        forceEffect.SetDirection(new int[2]);
        // Binds the effect to the joystick; animate later changes only its direction and gain and
        // starts it once per hit.
        forceEffectObject = new EffectObject(EffectGuid.ConstantForce, forceEffect, input);
      }

      // sound buffers
      audio = new Microsoft.DirectX.DirectSound.Device();
      audio.SetCooperativeLevel(this, CooperativeLevel.Priority);
      wallSound = new SecondaryBuffer("wall.wav", audio);
      paddleSound = new SecondaryBuffer("paddle.wav", audio);
    }
    private static Material material(Color color) {
      Material m = new Material();
      m.Diffuse = m.Ambient = color;
      return m;
    }

    // message queue inspection to find out when to render //
    public static void Main() {
      try { (new Game()).Run(); }
      catch (Exception error) { MessageBox.Show(error.Message, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    public void Run() {
      // Idle fires whenever the message queue becomes empty, which starts the render loop in idle.
      Application.Idle += new EventHandler(this.idle);
      Application.Run(this);
    }

    private void idle(object sender, EventArgs e) {
      // With flags 0 PeekMessage only looks and removes nothing; it returns true when a message is
      // waiting, so the loop exits and WinForms handles it before Idle fires again.
      while (!PeekMessage(out Message msg, IntPtr.Zero, 0, 0, 0)) {
        animate();
        render();
      }
    }

    /// <summary>
    /// The layout matches the Win32 MSG structure so PeekMessage can fill it.
    /// </summary>
    private struct Message { public IntPtr hWnd; public int msg; public IntPtr wParam, lParam; public uint time; public Point p; }
    [DllImport("User32.dll", CharSet = CharSet.Auto), System.Security.SuppressUnmanagedCodeSecurity]
    private static extern bool PeekMessage(out Message msg, IntPtr hWnd, uint messageFilterMin, uint messageFilterMax, uint flags);
    ////////////////////////////////////////////////////////////

    protected override void OnPaint(PaintEventArgs e) {
      // Repaints also happen through OnPaint, e.g. when the window is uncovered or resized.
      render();
    }

    // basic D3D initializations //
    private void reset(Object o, EventArgs e) {
      // A white key light from above plus a dim green fill light from the other side.
      device.Lights[0].Type = LightType.Directional;
      device.Lights[0].Direction = new Vector3(0.7f, -2f, 1.0f);
      device.Lights[0].Ambient = Color.Black;
      device.Lights[0].Diffuse = Color.White;
      device.Lights[0].Specular = Color.White;
      device.Lights[0].Update();
      device.Lights[0].Enabled = true;
      device.Lights[1].Type = LightType.Directional;
      device.Lights[1].Direction = new Vector3(-0.9f, -1f, 2.0f);
      device.Lights[1].Ambient = Color.Black;
      device.Lights[1].Diffuse = Color.FromArgb(20, 40, 0);
      device.Lights[1].Specular = Color.Black;
      device.Lights[1].Update();
      device.Lights[1].Enabled = true;
      device.RenderState.Lighting = true;
      device.RenderState.SpecularEnable = true;
      device.RenderState.Ambient = Color.DarkSlateBlue;
    }
    ////////////////////////////////////////////////////////////

    private void animate() { // update positions and oder
      // compute elapsed time
      double timeElapsed;
      if (useHighResTimer) {
        // Seeding time with the old count makes elapsed time zero if the call leaves it unchanged.
        long time = oldTimerCount;
        QueryPerformanceCounter(ref time);
        // For example, 166667 ticks at 10000000 ticks per second gives about 0.0167 s.
        timeElapsed = (time - oldTimerCount) / (double)timerFreq;
        oldTimerCount = time;
      }
      else {
        DateTime time = DateTime.Now;
        timeElapsed = (time - oldTime).TotalSeconds;
        oldTime = time;
      }

      // update rotation angle of ball
      rotationAngle += rotationSpeed * (float)timeElapsed;
      // A failed Acquire keeps hasToAcquire set, so it is retried on every frame.
      if (hasToAcquire)
        try {
          input.Acquire();
          isAcquired = true;
          hasToAcquire = false;
        }
        catch (OtherApplicationHasPriorityException) { }

      // get new paddle position
      if (isAcquired) {
        input.Poll();
        if (useFFJoystick) { // joystick with force feedback
          JoystickState state = input.CurrentJoystickState;
          // The joystick is absolute: X = 5000 gives 0.5, and Y is negated so pushing forward
          // moves the paddle up.
          paddlePosition = 0.0001f * new Vector2(state.X, -state.Y);
        }
        else { // mouse
          MouseState state = input.CurrentMouseState;
          // The mouse reports relative motion, so deltas accumulate: 100 counts right moves the
          // paddle 0.5.
          paddlePosition += 0.005f * new Vector2(state.X, -state.Y);
        }
      }
      // keep paddle within playing area
      paddlePosition.X = Math.Max(0, Math.Min(1.5f, paddlePosition.X));
      paddlePosition.Y = Math.Max(-0.75f, Math.Min(0.75f, paddlePosition.Y));

      // compute paddle velocity
      paddleVelocity = (1 / (0.001f + (float)timeElapsed)) * (paddlePosition - oldPaddlePosition);
      oldPaddlePosition = paddlePosition;

      // update ball position
      ballPosition += ballVelocity * (float)timeElapsed;
      // ball has got stuck?
      ballPosition.X = Math.Max(Math.Min(ballPosition.X, 10000), -10000);
      ballPosition.Y = Math.Max(Math.Min(ballPosition.Y, 10000), -10000);

      // The left wall's inner face is at x = -1, so the ball's surface touches it at center x =
      // -0.9; moving it to -0.89 prevents a second flip on the next frame.
      if (ballPosition.X < -0.9f) { // left wall
        ballVelocity.X = -ballVelocity.X;
        ballPosition.X = -0.89f;
        wallSound.SetCurrentPosition(0);
        wallSound.Play(0, BufferPlayFlags.Default);
      }
      else if (ballPosition.X > paddlePosition.X - ballRadius && ballPosition.X < paddlePosition.X + width + ballRadius && Math.Abs(ballPosition.Y - paddlePosition.Y) < 0.25f) { // paddle
        // The ball reflects and gains 70% of the paddle's x speed: ball 0.8 and paddle -1 give 0.7
        // × -1 - 0.8 = -1.5.
        ballVelocity.X = 0.7f * paddleVelocity.X - ballVelocity.X;
        ballVelocity.X = Math.Max(Math.Min(ballVelocity.X, 1000), -1000); // keep it <= 1000
        // The ball goes just left of the paddle face, shifted by twice the paddle's motion this
        // frame, so the next frame does not register the same hit again.
        ballPosition.X = paddlePosition.X - ballRadius - epsilon + 2 * paddleVelocity.X * (float)timeElapsed; // do not repeat
        paddleSound.SetCurrentPosition(0);
        paddleSound.Play(0, BufferPlayFlags.Default);
        if (useFFJoystick && isAcquired) { // start force feedback
          Vector2 force = ballVelocity - paddleVelocity;
          // Converts to degrees measured from straight up; force (1, 0) gives atan2(1, -0) = 90°,
          // sent as 9000 hundredths of a degree.
          double forceDirection = (360 / 2 / Math.PI) * Math.Atan2(force.X, -force.Y);
          if (forceDirection < 0) forceDirection += 360;
          forceEffect.SetDirection(new int[] { (int)(forceDirection * 100), 0 });
          // Gain grows by 5000 per unit of relative speed; the Min caps it at DirectInput's
          // maximum of 10000.
          forceEffect.Gain = (int)Math.Min(5000 * force.Length(), 10000);
          forceEffectObject.SetParameters(forceEffect, EffectParameterFlags.Direction | EffectParameterFlags.Gain);
          forceEffectObject.Start(1);
        }
      }
      // Top and bottom bounces apply only over the walls, where x < 1.1; to the right the ball
      // leaves the field.
      if (ballPosition.Y > 0.9f && ballPosition.X < 1.1f) {
        ballPosition.Y = 0.89f;
        ballVelocity.Y = -ballVelocity.Y;
        wallSound.SetCurrentPosition(0);
        wallSound.Play(0, BufferPlayFlags.Default);
      }
      else if (ballPosition.Y < -0.9f && ballPosition.X < 1.1f) {
        ballPosition.Y = -0.89f;
        ballVelocity.Y = -ballVelocity.Y;
        wallSound.SetCurrentPosition(0);
        wallSound.Play(0, BufferPlayFlags.Default);
      }
    }
    private void render() { // set up view and projection, draw everything
      // Camera distance at which the vertical field of view just covers y ±1.1; with π/4, 1.1 /
      // tan(π/8) ≈ 2.66.
      float floorDistance = 1.1f / (float)Math.Tan(fieldOfView / 2);
      // The eye sits on the z axis, or offset by camera, behind the boxes' front faces at z =
      // -depth/2.
      device.Transform.View = Matrix.LookAtLH(new Vector3(camera.X, camera.Y, -floorDistance - depth / 2), new Vector3(), new Vector3(0, 1, 0));
      // Near and far planes bracket the scene with margin, and the 0.001 term keeps the aspect
      // ratio finite for a zero-height window.
      device.Transform.Projection = Matrix.PerspectiveFovLH(fieldOfView, ClientRectangle.Width / (0.001f + ClientRectangle.Height), 0.5f * floorDistance, 1.1f * (floorDistance + depth + camera.Length()));

      device.Clear(ClearFlags.Target | ClearFlags.ZBuffer, Color.Black, 1.0f, 0);
      device.BeginScene();

      // draw walls and paddle
      device.Material = wallMaterial;
      // Walls are centered at ±1.05 and thickness 0.1, so their inner faces lie at ±1.
      device.Transform.World = Matrix.Translation(0, 1.05f, 0);
      wallHorizontal.DrawSubset(0);
      device.Transform.World = Matrix.Translation(0, -1.05f, 0);
      wallHorizontal.DrawSubset(0);
      device.Transform.World = Matrix.Translation(-1.05f, 0, 0);
      wallVertical.DrawSubset(0);
      device.Material = paddleMaterial;
      // The 0.05 offset makes the box's left face line up with paddlePosition.X, the face used by
      // the hit test.
      device.Transform.World = Matrix.Translation(paddlePosition.X + 0.05f, paddlePosition.Y, 0);
      paddle.DrawSubset(0);

      // draw ball
      device.SetTexture(0, ballTexture);
      device.Material = ballMaterial;
      // Spins the ball about its own center, then moves it into place.
      device.Transform.World = Matrix.RotationAxis(rotationAxis, rotationAngle) * Matrix.Translation(ballPosition.X, ballPosition.Y, 0);
      ball.DrawSubset(0);
      // Clearing the texture keeps the shadows untextured.
      device.SetTexture(0, null);

      drawShadows();

      device.EndScene();
      device.Present();
    }
    private void drawSingleShadow(double distance, Vector4 direction, Plane plane) {
      // Gray level grows with distance: 0.1 gives 0.5 + 127.5 → 128, and anything from 0.2 on
      // gives 255.
      int levelOfGray = (int)(0.5 + 255 * Math.Min(1, Math.Max(0, distance / shadowRange)));
      device.RenderState.BlendFactor = Color.FromArgb(levelOfGray, levelOfGray, levelOfGray);
      Matrix shadow = new Matrix();
      // The matrix flattens geometry onto the plane along the given light direction.
      shadow.Shadow(direction, plane);
      device.Transform.World = Matrix.Translation(ballPosition.X, ballPosition.Y, 0) * shadow;
      ball.DrawSubset(0);
    }
    private void drawShadows() {
      device.RenderState.AlphaBlendEnable = true;
      device.RenderState.BlendOperation = BlendOperation.Add;
      device.RenderState.SourceBlend = Blend.Zero;
      // With a source factor of Zero and a blend factor destination, the surface colour is scaled by
      // the gray level: a near shadow (dark factor) keeps little of it, and a far one keeps all.
      device.RenderState.DestinationBlend = Blend.BlendFactor;
      // Top and bottom wall shadows are drawn only while the ball is over the walls' range.
      if (ballPosition.X < 0.9f) {
        // The planes are y = -0.99 and y = 0.99, just in front of the bottom and top walls; 1 + y
        // and 1 - y are the gaps to those walls.
        drawSingleShadow(1 + ballPosition.Y, new Vector4(0, -1, 0, 0), new Plane(0, -1, 0, -0.99f));
        drawSingleShadow(1 - ballPosition.Y, new Vector4(0, -1, 0, 0), new Plane(0, -1, 0, 0.99f));
      }
      // The left-wall shadow lies on the plane x = -0.99, and its distance is the gap to x = -1.
      drawSingleShadow(1 + ballPosition.X, new Vector4(-1, 0, 0, 0), new Plane(-1, 0, 0, -0.99f));
      if (ballPosition.X < paddlePosition.X && Math.Abs(ballPosition.Y - paddlePosition.Y) < 0.25f)
        drawSingleShadow(paddlePosition.X - ballPosition.X, new Vector4(-1, 0, 0, 0), new Plane(-1, 0, 0, paddlePosition.X - epsilon));
      // Blending is switched off again so the next frame's opaque geometry draws normally.
      device.RenderState.AlphaBlendEnable = false;
    }
    ////////////////////////////////////////////////////////////

    // override OnActivated and OnDeactivate to acquire and release the input device
    protected override void OnActivated(EventArgs e) {
      base.OnActivated(e);
      // Acquisition is deferred to animate, which retries until it succeeds.
      hasToAcquire = true;
    }
    protected override void OnDeactivate(EventArgs e) {
      base.OnDeactivate(e);
      hasToAcquire = false;
      isAcquired = false;
      // Unacquire releases the exclusive device while the window is inactive.
      input.Unacquire();
    }
    ////////////////////////////////////////////////////////////
  }
}
