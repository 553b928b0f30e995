/// <summary>
/// Switch states for charging; a default-initialised value reads as none.
/// </summary>
public enum ChargeSwitchState {
    none,
    open,
    closed
}
