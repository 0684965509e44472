/*
 * Tests a Game window from the Plonk namespace by reading and writing its private fields and
 * calling its private methods through reflection. Each test runs single frames through animate and
 * checks ball motion, wall and paddle bounces, paddle limits, input acquisition, joystick force
 * feedback and device reset. Input is faked through the DirectInput stub: calling OnMouseMove and
 * OnActivated raises the window events that the stub listens to, and mouse motion counts only
 * while the stub device is acquired. Each test creates and disposes its own Game.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Plonk;
using Xunit;

public class GameTests {
  // reads a field, sets it when a value is given, or calls a method, private ones too
  static object my(object o, string name, params object[] args) {
    BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    FieldInfo field = o.GetType().GetField(name, all);
    if (field == null) return o.GetType().GetMethod(name, all).Invoke(o, args);
    if (args.Length > 0) field.SetValue(o, args[0]);
    return field.GetValue(o);
  }
  static Vector2 vector(Game game, string name) { return (Vector2)my(game, name); }
  // one animated frame; returns its elapsed time in seconds, from the timer that the game uses
  static float frame(Game game) {
    bool highRes = (bool)my(game, "useHighResTimer");
    object before = my(game, highRes ? "oldTimerCount" : "oldTime");
    my(game, "animate");
    object after = my(game, highRes ? "oldTimerCount" : "oldTime");
    // Counts are divided by timerFreq to give seconds: 1,000,000 counts at 10,000,000 per second
    // is 0.1 s.
    if (highRes) return ((long)after - (long)before) / (float)(long)my(game, "timerFreq");
    return (float)((DateTime)after - (DateTime)before).TotalSeconds;
  }
  /// <summary>
  /// Places the ball and its velocity before the frame and returns that frame's elapsed time, so
  /// callers can scale their expectations by it.
  /// </summary>
  static float ball(Game game, float x, float y, float vx, float vy) {
    my(game, "ballPosition", new Vector2(x, y));
    my(game, "ballVelocity", new Vector2(vx, vy));
    return frame(game);
  }
  /// <summary>
  /// OnMouseMove raises the form's MouseMove event, which is where the DirectInput stub reads the
  /// pointer position.
  /// </summary>
  static void move(Game game, int x, int y) { my(game, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, x, y, 0)); }
  static void movesBallByVelocity(Game game) {
    Vector2 start = vector(game, "ballPosition"), velocity = vector(game, "ballVelocity");
    float elapsed = frame(game);
    Assert.True(elapsed > 0);
    // The expected positions are compared to 5 decimal places because the elapsed time is a float.
    Assert.Equal(start.X + velocity.X * elapsed, vector(game, "ballPosition").X, 5);
    Assert.Equal(start.Y + velocity.Y * elapsed, vector(game, "ballPosition").Y, 5);
  }

  [Fact]
  public void frameMovesBall() {
    using (Game game = new Game()) {
      movesBallByVelocity(game);
      // Runs the drawing path after animate; the Direct3D stub draws nothing, so this only checks
      // that rendering does not fail.
      my(game, "render");
    }
  }

  [Fact]
  public void dateTimeTimerMovesBallAlike() {
    using (Game game = new Game()) {
      my(game, "useHighResTimer", false);
      // Backdating oldTime by 0.1 s keeps the elapsed time positive even when two DateTime.Now
      // readings fall in the same clock tick.
      my(game, "oldTime", DateTime.Now.AddSeconds(-0.1));
      movesBallByVelocity(game);
    }
  }

  [Fact]
  public void ballBouncesOffWallsLeftOfOpening() {
    using (Game game = new Game()) {
      // These tests expect a hit wall to leave the ball 0.89 from the centre with that velocity
      // component reversed, whatever the frame time, so they compare exactly.
      ball(game, -0.95f, 0, -1, 0);
      Assert.Equal(-0.89f, vector(game, "ballPosition").X);
      Assert.Equal(1, vector(game, "ballVelocity").X);
      ball(game, 0, 0.95f, 0, 1);
      Assert.Equal(0.89f, vector(game, "ballPosition").Y);
      Assert.Equal(-1, vector(game, "ballVelocity").Y);
      ball(game, 0, -0.95f, 0, -1);
      Assert.Equal(-0.89f, vector(game, "ballPosition").Y);
      Assert.Equal(1, vector(game, "ballVelocity").Y);
      ball(game, 1.5f, 0.95f, 1, 1); // past X 1.1 it leaves
      Assert.Equal(1, vector(game, "ballVelocity").Y);
    }
  }

  [Fact]
  public void mouseMovesPaddleWithinArea() {
    using (Game game = new Game()) {
      // The first move only sets the pointer position. After activation, the next frame acquires
      // the mouse, so the move to (120, 90) counts as motion (20, -10). That motion puts the
      // paddle at (1.1, 0.05).
      move(game, 100, 100);
      my(game, "OnActivated", EventArgs.Empty);
      frame(game);
      move(game, 120, 90);
      frame(game);
      Assert.Equal(1.1f, vector(game, "paddlePosition").X, 5);
      Assert.Equal(0.05f, vector(game, "paddlePosition").Y, 5);
      // The extreme moves show the paddle held to X 0..1.5 and Y -0.75..0.75.
      move(game, 1000, -1000);
      frame(game);
      Assert.Equal(new Vector2(1.5f, 0.75f), vector(game, "paddlePosition"));
      move(game, -1000, 1000);
      frame(game);
      Assert.Equal(new Vector2(0, -0.75f), vector(game, "paddlePosition"));
    }
  }

  [Fact]
  public void paddleReturnsBall() {
    using (Game game = new Game()) {
      // Together with the current paddle position, the old position gives the paddle a velocity.
      // The returned ball's X speed is expected to be -1 plus 0.7 of that velocity, so a standing
      // paddle gives -1.
      my(game, "oldPaddlePosition", new Vector2(0.99f, 0));
      float elapsed = ball(game, 0.95f, 0, 1, 0);
      float paddleSpeed = vector(game, "paddleVelocity").X;
      Assert.Equal(0.7f * paddleSpeed - 1, vector(game, "ballVelocity").X, 4);
      Assert.Equal(1 - 0.1f - 0.01f + 2 * paddleSpeed * elapsed, vector(game, "ballPosition").X, 4);
      // With the old paddle far away, the paddle's speed is huge, and the ball's X velocity is
      // expected to stop at 1000.
      my(game, "oldPaddlePosition", new Vector2(-1000, 0));
      ball(game, 0.95f, 0, 1, 0);
      Assert.Equal(1000, vector(game, "ballVelocity").X);
    }
  }

  [Fact]
  public void joystickSetsPaddleAndForce() {
    // With this variable set, the stub's Manager reports one joystick. It is cleared in finally so
    // that the other tests get no joystick.
    Environment.SetEnvironmentVariable("DIRECTINPUT_JOYSTICK", "1");
    try {
      using (Game game = new Game()) {
        my(game, "OnActivated", EventArgs.Empty);
        // On a 640 by 480 client area, the stub gives -10000 + 20000 * 480 / 640 = 5000 across and
        // -10000 + 20000 * 120 / 480 = -5000 down.
        move(game, 480, 120); // 3/4 across, 1/4 down: (5000, -5000) of +-10000
        frame(game);
        Assert.Equal(new Vector2(0.5f, 0.5f), vector(game, "paddlePosition"));
        ball(game, 0.45f, 0.5f, 1, 0); // standing paddle: relative speed (-1, 0) after the hit
        object effect = my(game, "forceEffect");
        // DirectInput polar directions are in hundredths of a degree, so 27000 is 270 degrees. The
        // gain is expected to follow relative speed, 5000 at speed 1 and capped at 10000.
        Assert.Equal(27000, ((int[])my(effect, "direction"))[0]);
        Assert.Equal(5000, my(effect, "Gain"));
        ball(game, 0.45f, 0.5f, 3, 0); // relative speed 3: gain at DirectInput's maximum
        Assert.Equal(10000, my(effect, "Gain"));
      }
    }
    finally { Environment.SetEnvironmentVariable("DIRECTINPUT_JOYSTICK", null); }
  }

  [Fact]
  public void inputIsAcquiredWhileActive() {
    using (Game game = new Game()) {
      // The stub's Acquire throws while the window is inactive. The test expects the game to keep
      // asking, with hasToAcquire still set and isAcquired still false.
      my(game, "hasToAcquire", true);
      frame(game); // refused: not active
      Assert.True((bool)my(game, "hasToAcquire"));
      Assert.False((bool)my(game, "isAcquired"));
      my(game, "OnActivated", EventArgs.Empty);
      frame(game);
      Assert.True((bool)my(game, "isAcquired"));
      my(game, "OnActivated", EventArgs.Empty);
      my(game, "OnDeactivate", EventArgs.Empty);
      // Deactivation is expected to clear both flags and unacquire the stub device.
      Assert.False((bool)my(game, "hasToAcquire") || (bool)my(game, "isAcquired") || (bool)my(my(game, "input"), "acquired"));
    }
  }

  [Fact]
  public void resizeResetsDevice() {
    using (Game game = new Game()) {
      Microsoft.DirectX.Direct3D.Device device = (Microsoft.DirectX.Direct3D.Device)my(game, "device");
      device.Lights[0].Enabled = device.RenderState.Lighting = false;
      // Resizing raises Resize, which makes the stub raise DeviceReset. The game's handler is
      // expected to turn the light and lighting back on.
      game.ClientSize = new Size(320, 240);
      Assert.True(device.Lights[0].Enabled && device.RenderState.Lighting);
    }
  }
}
