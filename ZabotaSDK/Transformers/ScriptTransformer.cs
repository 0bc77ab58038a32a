using ZabotaSDK.Models;

namespace ZabotaSDK.Transformers {
    /// <summary>
    /// Prepares a script's text before it runs. An uncached script has no state to put into its
    /// text, so it runs as written.
    /// </summary>
    public class ScriptTransformer {
        protected Script Script { get; }

        public ScriptTransformer(Script script) {
            Script = script;
        }

        public virtual string Transform(string text) {
            return text;
        }
    }
}
