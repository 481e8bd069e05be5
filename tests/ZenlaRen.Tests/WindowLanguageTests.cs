/*
 * Checks that the assembly's WPF resources hold a compiled UpdateWindow dictionary for the neutral
 * culture and for each listed culture.
 */
using System.Collections;
using System.Linq;
using System.Resources;
using Xunit;
using ZenlaRen.Common;

namespace ZenlaRen.Tests
{
    public class WindowLanguageTests
    {
        [Fact]
        public void ProgramCarriesTheDictionaryOfEveryCultureThatSetCultureNames()
        {
            var assembly = typeof(XmlInput).Assembly;
            using (var reader = new ResourceReader(assembly.GetManifestResourceStream("ZenlaRen.g.resources")))
            {
                var names = reader.Cast<DictionaryEntry>().Select(e => (string)e.Key).ToList();
                // Resource names in g.resources are lowercased; the first entry checks the file
                // without a culture suffix, and the others check one per culture.
                foreach (var culture in new[] { "", ".ar-ae", ".hu-hu", ".pl-pl", ".ru-ru", ".tr-tr", ".pt-pt", ".es-es" })
                {
                    Assert.Contains("resources/updatewindow/updatewindow" + culture + ".baml", names);
                }
            }
        }
    }
}
