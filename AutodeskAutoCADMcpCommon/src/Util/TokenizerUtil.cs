using System.Reflection;

namespace Autodesk.AutoCAD.Mcp.Common.Util
{
    /// <summary>
    /// Loads the tokenizer by reflection, so the program runs without the Microsoft.ML.Tokenizers
    /// assembly. Counts are then -1.
    /// </summary>
    public static class TokenizerUtil
    {
        private static object tokenizer;
        private static MethodInfo countTokensMethod;
        private static bool initializationAttempted;

        /// <summary>
        /// Safely attempts to initialize the tokenizer without throwing exceptions
        /// </summary>
        private static void TryInitializeTokenizer()
        {
            if (initializationAttempted)
                return;

            // Set before the attempt so a failed load is not retried on later calls.
            initializationAttempted = true;

            try
            {
                var tokenizerType = Type.GetType("Microsoft.ML.Tokenizers.TiktokenTokenizer, Microsoft.ML.Tokenizers");
                if (tokenizerType != null)
                {
                    // Selects the three-parameter overload (model name, dictionary, normalizer).
                    // The last two are passed as null.
                    var createMethod = tokenizerType.GetMethods()
                    .FirstOrDefault(m => m.Name == "CreateForModel" &&
                                         m.IsPublic && m.IsStatic && m.GetParameters().Length == 3 &&
                                         m.GetParameters()[0].ParameterType == typeof(string) &&
                                         m.GetParameters()[1].ParameterType.Name.Contains("IReadOnlyDictionary") &&
                                         m.GetParameters()[2].ParameterType.Name.Contains("Normalizer"));
                    tokenizer = createMethod?.Invoke(null, ["gpt-3.5-turbo", null, null]);
                    if (tokenizer != null)
                    {
                        countTokensMethod = tokenizer.GetType().GetMethod("CountTokens", new[] { typeof(string), typeof(bool), typeof(bool) });
                    }
                }
            }
            catch
            {
                // Ignore any errors during initialization
                tokenizer = null;
                countTokensMethod = null;
            }
        }

        /// <summary>
        /// Counts the number of tokens in the provided text using the GPT-3.5-Turbo tokenizer.
        /// </summary>
        /// <param name="text">The text to tokenize and count.</param>
        /// <returns>The number of tokens in the text, or -1 if tokenizer initialization failed.</returns>
        public static int CountTokens(string text)
        {
            TryInitializeTokenizer();

            // Callers must treat -1 as "count unknown", never as a size.
            if (tokenizer == null || countTokensMethod == null)
            {
                return -1;
            }

            try
            {
                // Passes true for both flags. Any invocation error or non-int result also gives
                // -1.
                var result = countTokensMethod.Invoke(tokenizer, new object[] { text, true, true });
                return result is int count ? count : -1;
            }
            catch
            {
                return -1;
            }
        }
    }
}
