namespace Astronomy.Astro;

/// <summary>Category of a sky event.</summary>
public enum EventCategory { Moon, Sun, Planets, Eclipse, Meteors }
