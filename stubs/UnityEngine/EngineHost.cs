// Stand-in: the engine's frame loop and script messages (no such class in real Unity) - a plain stand-in of the Unity engine, not the real one.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineHost
    {
        static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        // One frame: the clock, Start for scripts not started yet, Update, LateUpdate, then end-of-frame destruction.
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            var scripts = new List<MonoBehaviour>();
            foreach (var o in Object.Live.Values) if (o is MonoBehaviour mb && mb.gameObject != null) scripts.Add(mb);
            foreach (var mb in scripts)
                if (!mb._destroyed && !mb._started && mb.isActiveAndEnabled) { mb._started = true; Send(mb, "Start"); }
            foreach (var mb in scripts)
                if (!mb._destroyed && mb._started && mb.isActiveAndEnabled) Send(mb, "Update");
            foreach (var mb in scripts)
                if (!mb._destroyed && mb._started && mb.isActiveAndEnabled) Send(mb, "LateUpdate");
            Object.FlushDestroyed();
        }

        // A message: a method of that name with no parameters, any access, looked up the class chain.
        internal static void Send(Component c, string message)
        {
            var type = c.GetType();
            MethodInfo m;
            if (!Messages.TryGetValue((type, message), out m))
            {
                for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = m;
            }
            if (m == null) return;
            try { m.Invoke(c, BindingFlags.DoNotWrapExceptions, null, null, null); }
            catch (Exception e) { Console.Error.WriteLine("EXCEPTION in " + type.Name + "." + message + ": " + e); }
        }
    }
}
