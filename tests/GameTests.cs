using System;
using System.Reflection;
using Microsoft.DirectX;
using Plonk;
using Xunit;

public class GameTests {
  // reads a private field, sets it when a value is given, or calls a private method
  static object my(object o, string name, params object[] args) {
    BindingFlags all = BindingFlags.Instance | BindingFlags.NonPublic;
    FieldInfo field = o.GetType().GetField(name, all);
    if (field == null) return o.GetType().GetMethod(name, all).Invoke(o, args);
    if (args.Length > 0) field.SetValue(o, args[0]);
    return field.GetValue(o);
  }
  // one animated frame; returns its elapsed time in seconds
  static float frame(Game game) {
    long before = (long)my(game, "oldTimerCount");
    my(game, "animate");
    return ((long)my(game, "oldTimerCount") - before) / (float)(long)my(game, "timerFreq");
  }

  [Fact]
  public void frameMovesBallByVelocity() {
    using (Game game = new Game()) {
      Vector2 start = (Vector2)my(game, "ballPosition"), velocity = (Vector2)my(game, "ballVelocity");
      float elapsed = frame(game);
      my(game, "render");
      Vector2 ball = (Vector2)my(game, "ballPosition");
      Assert.True(elapsed > 0);
      Assert.Equal(start.X + velocity.X * elapsed, ball.X, 5);
      Assert.Equal(start.Y + velocity.Y * elapsed, ball.Y, 5);
    }
  }
}
