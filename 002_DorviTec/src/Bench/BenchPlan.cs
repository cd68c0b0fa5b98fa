namespace DorviTec.Bench;

/// <summary>
/// Identity of the benchmark harness and its course, which BenchScore.BuildId stamps on every
/// report: a run measured on a different course or harness must not compare as the same bench.
/// </summary>
public static class BenchPlan
{
    /// <summary>Harness version; the v1 payload marker "rrbench1" (BenchSign) is its first.</summary>
    public const int BenchVersion = 1;

    /// <summary>Course version: raised whenever a stop of the course moves.</summary>
    public const int PathVersion = 1;

    /// <summary>
    /// Short id of the course the client flies. The course itself (its BenchStops) lives with the
    /// client, not in this library, so its id is set here alongside PathVersion.
    /// </summary>
    public const string PathHash = "p1";
}
