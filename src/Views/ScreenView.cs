namespace Astronomy.Views;
/// <summary>What the camera looks along.</summary>
public enum ScreenView { SameAsApp, Panorama, Zenith }
