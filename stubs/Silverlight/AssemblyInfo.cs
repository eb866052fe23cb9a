// The host program stand-in drives the plug-in's elements as the user's input does; the ribbon
// stand-in holds elements of its own.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("GreenglassHost")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Divelements.SandRibbon")]
