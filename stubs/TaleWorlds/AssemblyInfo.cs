// Stand-in for the game's API: the stand-in game executable drives the game's internals.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Game")]
