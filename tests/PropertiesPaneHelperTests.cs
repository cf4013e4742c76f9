using Elsavex.Helpers;
using SynthEditCli;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Elsavex.Tests
{
    public class PropertiesPaneHelperTests
    {
        [Fact]
        public void OnlyUnwiredInputsThatCarryAValueAreShown()
        {
            var document = XElement.Parse(@"<document><module id='1'>
                <plug n='wired' d='float' in='1'/><plug n='free' d='float' in='1'/><plug n='output' d='float'/><plug n='audio' d='audio' in='1'/>
                </module><wire a='2:0' b='1:0'/></document>");
            var plugs = new CugViewModel(document.Element("module")).Plugs_;
            Assert.Equal(new[] { "free" }, plugs.Where(PropertiesPaneHelper.FilterPropertyPlugs).Select(p => p.Name));
        }

        [Fact]
        public void HiddenParametersAreLeftOut()
        {
            var module = new CugViewModel(XElement.Parse("<module><param n='shown' d='float'/><param n='secret' d='float' hidden='1'/></module>"));
            Assert.Equal(new[] { "shown" }, module.Parameters.Where(PropertiesPaneHelper.FilterParameters).Select(p => p.Name));
        }
    }
}
