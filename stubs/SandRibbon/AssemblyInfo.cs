// The host program stand-in drives the plug-in's elements as the user's input does.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("GreenglassHost")]
