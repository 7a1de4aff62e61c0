/*
 * Pairs a key with a display label; ToString returns the label, never null, so lists show it.
 */
namespace App.Relations {
    public sealed class KeyLabel {
        public KeyLabel(string key, string label) {
            Key = key;
            Label = label ?? string.Empty;
        }

        public string Key { get; }

        public string Label { get; }

        public override string ToString() {
            return Label;
        }
    }
}
