/*
 * An immutable pair of status text and tone. A null text becomes empty, and ToString returns the
 * text.
 */
using AlraDex.Apartments.Services;

namespace Apartments.Core
{
    public sealed class StatusMessage
    {
        public StatusMessage(string text, StageTone tone)
        {
            Text = text ?? string.Empty;
            Tone = tone;
        }

        public string Text { get; }

        public StageTone Tone { get; }

        public override string ToString() { return Text; }
    }
}
