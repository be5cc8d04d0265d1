using System.Runtime.CompilerServices;

namespace PatchTarget;

/// <summary>
/// Lives in its own assembly because the Harmony instrumenter skips assemblies named "EldaZo*",
/// the test assembly among them.
/// </summary>
public class Calculator
{
    // Not inlined, so every call goes through the patched method.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int Add(int a, int b) => a + b;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Touch(string label) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Fail() => Units.Check(-1);
}

public static class Units
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int Check(int value) => value >= 0 ? value : throw new System.ArgumentOutOfRangeException(nameof(value));
}
