// Stand-in for the framework's LuaNet wrapper: a thin layer over the NLua package.
using Lua = NLua.Lua;
using LuaFunction = NLua.LuaFunction;

namespace LuaNet
{
    public class NLua
    {
        internal readonly Lua State = new Lua();

        public object[] DoFile(string path) => State.DoFile(path);

        public object this[string name]
        {
            get => State[name];
            set => State[name] = value;
        }

        public static bool IsLuaFunction(object value) => value is LuaFunction;

        public object[] CallFunction(object function, params object[] args) => ((LuaFunction)function).Call(args);
    }
}
