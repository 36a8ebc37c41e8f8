// Stand-in for Il2CppInterop: only the namespace that PerkPlugin.cs imports.
namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
    }
}
