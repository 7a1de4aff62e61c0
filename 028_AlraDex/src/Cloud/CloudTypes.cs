/*
 * Small cloud contracts: a readiness check, a matcher over model changes, result codes and
 * constant service addresses.
 */
namespace Cloud {
    public interface IReadiness {
        bool IsReady();
    }

    public interface IChangeMatcher {
        bool Matches(AlraDex.Core.Watch.ModelChange change);
    }

    public enum ResultCode {
        Ok,
        NotFound,
        NameTaken,
        Failed
    }

    /// <summary>
    /// Being const, these strings are copied into the code that uses them at compile time.
    /// </summary>
    public static class CloudEndpoints {
        public const string Api = "https://api.vendor-cloud.example/shm/v1";
        public const string Cabinet = "https://lk.vendor-cloud.example";
        public const string Download = "https://dl.vendor-cloud.example";
        public const string Telemetry = "https://api.vendor-cloud.example/telemetry/v1/events";
    }
}
