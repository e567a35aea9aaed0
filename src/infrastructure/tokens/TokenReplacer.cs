using shimgenerator.infrastructure.configuration;

namespace shimgenerator.infrastructure.tokens
{
    public static class TokenReplacer
    {
        /// <summary>
        /// Each [[Name]] that names a property of the settings becomes that property's value.
        /// </summary>
        public static string replace_tokens(ConfigurationSettings configurationSettings, string text)
        {
            foreach (var property in typeof(ConfigurationSettings).GetProperties())
            {
                text = text.Replace("[[" + property.Name + "]]", System.Convert.ToString(property.GetValue(configurationSettings, null)));
            }

            return text;
        }
    }
}
