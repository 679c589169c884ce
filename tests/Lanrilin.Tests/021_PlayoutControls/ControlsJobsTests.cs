using System;
using System.Collections.Generic;
using Lanrilin.Magma.Playout.Controls;
using Lanrilin.Magma.Playout.Controls.BucketBox;
using Lanrilin.Magma.Playout.Controls.CallUpCodePanel;
using Lanrilin.Magma.Playout.Core;
using Lanrilin.Magma.Playout.Core.GraphicServers;
using Xunit;

namespace Lanrilin.Tests.PlayoutControls
{
    // The controls' logic that runs without WPF (Mono has none): call-up codes and navigation routing.
    public class ControlsJobsTests
    {
        public ControlsJobsTests()
        {
            LoggingFixture.Ensure();
        }

        [Fact]
        public void RundownGivesEachAddedGraphicAFreeCallUpCode()
        {
            var bucket = new Bucket();
            new BucketBoxViewModel("Rundown", bucket);

            var first = new Graphic();
            var taken = new Graphic { CallUpCode = "1000" };
            var next = new Graphic();
            bucket.Add(first);
            bucket.Add(taken);
            bucket.Add(next);

            Assert.Equal(new[] { "1000", "1001", "1002" }, new[] { first.CallUpCode, taken.CallUpCode, next.CallUpCode });
        }

        [Fact]
        public void CallUpKeypadKeepsTheLastFourDigits()
        {
            var panel = new CallUpCodePanelViewModel();
            foreach (var digit in "12345")
                panel.AppendDigit(digit);

            Assert.Equal("2345", panel.CallUpCode);
        }

        [Fact]
        public void ControllerSendsEachGraphicToTheNavigationThatHandlesIt()
        {
            var scores = new FakeNavigation("scores");
            var lineups = new FakeNavigation("lineups");
            var controller = new WpfNavigationController();
            controller.AttachNavigation(scores);
            controller.AttachNavigation(lineups);

            controller.Start();
            var lineup = new Graphic { Name = "lineups/home" };
            controller.NavigationGoto(lineup);

            Assert.Same(controller, scores.Controller);
            Assert.Equal(new[] { "scores/home" }, scores.Visited);
            Assert.Equal(new[] { "lineups/home" }, lineups.Visited);
            Assert.Same(lineup, controller.GetCurrentGraphic());
            Assert.Equal(new[] { "lineups:lineups/home" }, controller.GetOnAir(lineup, null));
            Assert.Null(controller.GetOnAir(new Graphic { Name = "weather/today" }, null));
        }

        private class FakeNavigation : IWpfNavigation, IOnAirProvider
        {
            private readonly string m_prefix;

            public FakeNavigation(string prefix)
            {
                m_prefix = prefix;
            }

            public WpfNavigationController Controller;
            public List<string> Visited = new List<string>();

            public Graphic GetHome() => new Graphic { Name = m_prefix + "/home" };
            public void Init(WpfNavigationController wpfNavigationController) => Controller = wpfNavigationController;
            public bool CanHandle(Graphic graphic) => graphic?.Name?.StartsWith(m_prefix + "/") == true;
            public void NavigateTo(Graphic graphic, bool forceRefresh) => Visited.Add(graphic.Name);
            public string[] GetOnAir(Graphic graphic, GraphicServer server, Dictionary<string, object> additionalParameters = null) => new[] { m_prefix + ":" + graphic.Name };

            public void AttachNavigationToHome(IWpfNavigation navigation) { }
            public bool CanHandle(Uri path) => false;
            public bool NavigateTo(Uri path) => false;
            public bool NavigatedTo(string sUrl, string sHtml) => false;
            public bool CanClusterInHistory(Graphic oldGraphic, Graphic newGraphic) => false;
            public void OnUIModeChanged(string uiModeName) { }
        }
    }
}
