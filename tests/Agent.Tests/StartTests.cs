using System.Collections;
using System.Linq;
using System.Windows.Forms;
using Common_Tools;
using Xunit;

namespace Agent.Tests
{
    [Collection("Agent")]
    public class StartTests
    {
        private AgentFixture agent;

        public StartTests(AgentFixture agent)
        {
            this.agent = agent;
        }

        [Fact]
        public void Agent_starts_with_its_menus_and_answers_command_14()
        {
            Assert.True(agent.Form.Visible);
            MenuStrip menu = agent.Form.Controls.OfType<MenuStrip>().First();
            Assert.Equal(new[] { "File", "Server", "Service" }, menu.Items.Cast<ToolStripItem>().Take(3).Select(i => i.Text));
            Assert.Equal("Application mode", agent.Form.Controls.OfType<Label>().First(l => l.Name == "lb_status").Text);
            Assert.Same(Remote_Server_Tools.lv_servers, agent.Form.lv_servers);

            Hashtable answer = AgentFixture.Run("command=14");
            Assert.Equal("0", answer["errorCode"]);
            Assert.Equal("1.2", answer["agentver"]);
            Assert.Equal("win", answer["agentBundleType"]);
        }
    }
}
