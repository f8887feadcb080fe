using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Z.Expressions.CodeAnalysis.CSharp;
using Z.Expressions.CodeCompiler.CSharp;
using Z.Expressions.CodeCompiler.CSharp.Helper;

namespace Z.Expressions.Compiler
{
#if EF_LICENSE
    [ExcludeFromCodeCoverage]
#endif
    [ComVisible(false)]
    public static class PublicInternalHelper
    {
        public static Tuple<string, string> GetJsonLicenseValueOfSection(string jsonText, string sectionNameInput)
        {
            var tokens = Tokenizer.Tokenize(jsonText);
            Tuple<string, string> license = null;

            if (tokens.Count <= 0) return license;

            CreateJsonLicenseValuesOfSection(sectionNameInput);

            return license;

            void CreateJsonLicenseValuesOfSection(string sectionName)
            {
                var expressionTokenInfoList = TokenSearch.ExtractBracedTokens(tokens, sectionName);
                if (expressionTokenInfoList != null)
                {
                    var licenseName = TokenSearch.FindStringValue(expressionTokenInfoList, "LicenseName");
                    var licenseKey = TokenSearch.FindStringValue(expressionTokenInfoList, "LicenseKey");

                    if (licenseName != null && licenseKey != null)
                    {
                        license = new Tuple<string, string>(licenseName, licenseKey);
                    }
                }
            }
        }
    }
}
