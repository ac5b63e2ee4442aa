namespace PhoneKvm;

/// <summary>The outcome of <see cref="Licence.ActivateAsync"/>.</summary>
public enum ActivationResult { Ok, Invalid, Blocked, UsedOnAnotherPc, RateLimited, Expired, NetworkError }
