/*
 * Declares an immutable record pairing a time in seconds with three texts.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using Astronomy.Astro; // Vec3
namespace Astronomy.Controls;

public sealed record CosmicEpoch(double Seconds, string Name, string Temperature, string Text);
