// Stand-in for Managed DirectX's DirectInput: a mouse, and a force-feedback joystick when
// DIRECTINPUT_JOYSTICK is set, both read from the pointer over the cooperating window.
using System;
using System.Windows.Forms;

namespace Microsoft.DirectX.DirectInput {
  public enum DeviceClass { GameControl }
  [Flags] public enum EnumDevicesFlags { AttachedOnly = 1, ForceFeedback = 256 }
  public enum DeviceDataFormat { Mouse, Joystick }
  [Flags] public enum CooperativeLevelFlags { Exclusive = 1, Foreground = 4 }
  public enum ParameterHow { ByDevice }
  public enum JoystickOffset { X = 0, Y = 4 }
  [Flags] public enum EffectFlags { ObjectOffsets = 2, Polar = 32 }
  [Flags] public enum EffectParameterFlags { Gain = 4, Direction = 64 }
  public struct InputRange {
    public int Min, Max;
    public InputRange(int min, int max) { Min = min; Max = max; }
  }
  public struct MouseState { public int X, Y; }
  public struct JoystickState { public int X, Y; }
  public struct ConstantForce { public int Magnitude; }
  public class OtherApplicationHasPriorityException : Exception { }
  public class DeviceInstance { public Guid InstanceGuid = Guid.NewGuid(); }
  public static class SystemGuid { public static readonly Guid Mouse = Guid.NewGuid(); }
  public static class EffectGuid { public static readonly Guid ConstantForce = Guid.NewGuid(); }

  public static class Manager {
    public static DeviceInstance[] GetDevices(DeviceClass type, EnumDevicesFlags flags) =>
      Environment.GetEnvironmentVariable("DIRECTINPUT_JOYSTICK") == null ? new DeviceInstance[0] : new[] { new DeviceInstance() };
  }
  public class DeviceProperties {
    internal InputRange range = new InputRange(0, 65535);
    public void SetRange(ParameterHow how, int obj, InputRange range) { this.range = range; }
  }
  public class Device {
    public readonly DeviceProperties Properties = new DeviceProperties();
    Form window;
    bool active, acquired;
    int x, y, dx, dy; // pointer position, motion since the last read
    public Device(Guid instance) { }
    public void SetDataFormat(DeviceDataFormat format) { }
    public void SetCooperativeLevel(Control control, CooperativeLevelFlags flags) {
      window = control.FindForm();
      window.Activated += (o, e) => active = true;
      window.Deactivate += (o, e) => active = false;
      window.MouseMove += (o, e) => {
        if (acquired) { dx += e.X - x; dy += e.Y - y; }
        x = e.X; y = e.Y;
      };
    }
    public void Acquire() {
      if (!active) throw new OtherApplicationHasPriorityException();
      acquired = true;
    }
    public void Unacquire() { acquired = false; }
    public void Poll() { }
    public MouseState CurrentMouseState {
      get { MouseState s = new MouseState { X = dx, Y = dy }; dx = dy = 0; return s; }
    }
    public JoystickState CurrentJoystickState => new JoystickState { X = axis(x, window.ClientSize.Width), Y = axis(y, window.ClientSize.Height) };
    /// <summary>
    /// Joystick axes come from the pointer's place in the window's client area rather than from
    /// hardware, scaled linearly into the range given to SetRange: x 480 of width 640 in
    /// -10000..10000 gives 5000.
    /// </summary>
    int axis(int position, int size) => Properties.range.Min + (int)((long)(Properties.range.Max - Properties.range.Min) * position / Math.Max(1, size));
  }
  public class Effect {
    public EffectFlags Flags;
    public int Duration, Gain;
    public ConstantForce Constant;
    int[] axes, direction;
    public void SetAxes(int[] axes) { this.axes = axes; }
    public void SetDirection(int[] direction) { this.direction = direction; }
  }
  public class EffectObject {
    /// <summary>
    /// Effect objects here ignore their arguments and play no force, unlike DirectInput, where
    /// Start plays the effect.
    /// </summary>
    public EffectObject(Guid type, Effect effect, Device device) { }
    public void SetParameters(Effect effect, EffectParameterFlags flags) { }
    public void Start(int iterations) { }
  }
}
