// Stand-in for the game's API (TaleWorlds.Library): only the members the mod calls.
using System;
using System.Collections.Generic;

namespace TaleWorlds.Library
{
    public struct Vec2
    {
        public float x;
        public float y;

        public Vec2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vec2 Zero => new Vec2(0f, 0f);

        public float Length => (float)Math.Sqrt(x * x + y * y);

        public float Distance(Vec2 other)
        {
            float dx = other.x - x, dy = other.y - y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }
    }

    public struct Vec3
    {
        public float x;
        public float y;
        public float z;

        public Vec3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vec3 Up => new Vec3(0f, 0f, 1f);
    }

    /// <summary>
    /// This struct is empty in the stub, unlike the game's MatrixFrame, which holds a rotation and
    /// an origin.
    /// </summary>
    public struct MatrixFrame
    {
    }

    public static class MathF
    {
        public static float Sqrt(float x) => (float)Math.Sqrt(x);
        public static float Pow(float x, float y) => (float)Math.Pow(x, y);
    }

    /// <summary>
    /// This struct has no alpha channel, unlike the game's Color.
    /// </summary>
    public struct Color
    {
        public float Red;
        public float Green;
        public float Blue;

        public Color(float red, float green, float blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
        }
    }

    public static class Colors
    {
        public static readonly Color White = new Color(1f, 1f, 1f);
        public static readonly Color Red = new Color(1f, 0f, 0f);
        public static readonly Color Green = new Color(0f, 1f, 0f);
        public static readonly Color Yellow = new Color(1f, 1f, 0f);
        public static readonly Color Cyan = new Color(0f, 1f, 1f);
        public static readonly Color Magenta = new Color(1f, 0f, 1f);
        public static readonly Color Gray = new Color(0.5f, 0.5f, 0.5f);
    }

    public static class Debug
    {
        public enum DebugColor
        {
            White,
            Red
        }

        /// <summary>Prints the text to standard output.</summary>
        public static void Print(string message, int logLevel = 0, DebugColor color = DebugColor.White, ulong debugFilter = 17592186044416UL)
        {
            // The logLevel, color and debugFilter arguments are ignored in this stub. The game's
            // Debug.Print uses them to choose the log level, colour and filter.
            Output.WriteLine(message);
        }
    }

    public class InformationMessage
    {
        public string Information { get; }
        public Color Color { get; }

        public InformationMessage(string information, Color color)
        {
            Information = information;
            Color = color;
        }
    }

    public static class InformationManager
    {
        /// <summary>Shows the message as one line on standard output.</summary>
        public static void DisplayMessage(InformationMessage message)
        {
            // The message's colour is ignored and the text goes to standard output. The game
            // instead shows it in its on-screen message log.
            Output.WriteLine(message.Information);
        }
    }

    /// <summary>One writer for every line the stand-in prints, safe from any thread.</summary>
    internal static class Output
    {
        private static readonly object Lock = new object();

        internal static event Action<string> LineWritten;

        internal static void WriteLine(string line)
        {
            lock (Lock)
            {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
                LineWritten?.Invoke(line);
            }
        }
    }

    public static class BasePath
    {
        /// <summary>The game's root folder (the folder that holds Modules/).</summary>
        public static string Name { get; internal set; } = AppContext.BaseDirectory;
    }

    public class MBList<T> : List<T>
    {
        public MBList() { }

        public MBList(IEnumerable<T> items) : base(items) { }
    }

    public class MBReadOnlyList<T> : IReadOnlyList<T>
    {
        private readonly List<T> _list;

        public MBReadOnlyList(List<T> list)
        {
            _list = list;
        }

        public T this[int index] => _list[index];
        public int Count => _list.Count;
        public IEnumerator<T> GetEnumerator() => _list.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _list.GetEnumerator();
    }

    public class NavigationPath
    {
        public Vec2[] PathPoints { get; } = new Vec2[128];
        public int Size { get; set; }
    }

    public class CommandLineFunctionality
    {
        [AttributeUsage(AttributeTargets.Method)]
        public class CommandLineArgumentFunction : Attribute
        {
            public string Name { get; }
            public string GroupName { get; }

            public CommandLineArgumentFunction(string name, string groupName)
            {
                Name = name;
                GroupName = groupName;
            }
        }

        /// <summary>
        /// Runs a console line "group.name args..." through the functions found by reflection in
        /// the loaded game and module assemblies; returns null when no function has that name.
        /// </summary>
        internal static string Call(string line)
        {
            var parts = new List<string>(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            if (parts.Count == 0) return null;
            string key = parts[0];
            parts.RemoveAt(0);
            string apiName = typeof(CommandLineFunctionality).Assembly.GetName().Name;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Console functions live in the game and in the modules built against it.
                if (assembly.GetName().Name != apiName && !Array.Exists(assembly.GetReferencedAssemblies(), a => a.Name == apiName)) continue;
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (System.Reflection.ReflectionTypeLoadException ex) { types = Array.FindAll(ex.Types, t => t != null); }
                foreach (var type in types)
                {
                    foreach (var method in type.GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                    {
                        foreach (CommandLineArgumentFunction attr in method.GetCustomAttributes(typeof(CommandLineArgumentFunction), false))
                        {
                            if (attr.GroupName + "." + attr.Name == key)
                                return (string)method.Invoke(null, new object[] { parts });
                        }
                    }
                }
            }
            return null;
        }
    }
}

namespace TaleWorlds.Library
{
    public struct PathFaceRecord
    {
        public int FaceIndex;
        public int FaceGroupIndex;
        public int FaceIslandIndex;

        public PathFaceRecord(int index, int groupIndex, int islandIndex)
        {
            FaceIndex = index;
            FaceGroupIndex = groupIndex;
            FaceIslandIndex = islandIndex;
        }

        public static PathFaceRecord NullFaceRecord => new PathFaceRecord(-1, -1, -1);

        public bool IsValid() => FaceIndex != -1;
    }
}
