/*
 * Names the AI service providers; OpenAi is the only member.
 */
namespace AlraDex.Core.Ai {
    public enum AiProviderKind {
        OpenAi
    }
}
