namespace PhoneKvm;

/// <summary>Which device the PC's mouse and keyboard drive.</summary>
public enum KvmMode { Pc, Phone }

/// <summary>The PC screen edge beyond which the phone sits.</summary>
public enum PhoneSide { Left, Right, Top, Bottom }
