namespace PhoneKvm;

/// <summary>What a three-finger gesture on the touchpad came to.</summary>
public enum SwipeResult { None, Up, Down, Left }
