using System.Collections.Generic;
using Dalriria.Core;
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;
using Dalriria.Core.Utils;
using Xunit;

namespace Dalriria.Tests
{
    /// <summary>The file lists through JSController and the stand-in server.</summary>
    [Collection(StandInServer.Collection)]
    public sealed class SearchTests : ControllerTestBase
    {
        /// <summary>
        /// Names this test sends into the controller, passed to the base class.
        /// </summary>
        private static readonly string[] Sent =
        {
            JSMessageNames.SignUpUser, JSMessageNames.LoadList, JSMessageNames.LoadMoreOnList, JSMessageNames.Search,
            JSMessageNames.UpdateApplicationStates
        };

        /// <summary>
        /// Names the test waits for from the controller, collected into _inbox.
        /// </summary>
        private static readonly string[] Received =
        {
            JSMessageNames.LoginResult, JSMessageNames.SetupListSource, JSMessageNames.UpdateListSource, JSMessageNames.ApplicationState
        };

        public SearchTests(StandInServer server) : base(server, Sent, Received)
        {
        }

        private void SetSearching(bool searching)
        {
            // Leftover ApplicationState messages are drained first, so the Take below can only see
            // the reply to this change.
            while (_inbox.TryTake(JSMessageNames.ApplicationState, 0) != null)
            {
            }
            Send(JSMessageNames.UpdateApplicationStates, new List<KeyValuePair<object, bool>>
            {
                new KeyValuePair<object, bool>(JSApplicationState.SearchMode, searching),
                new KeyValuePair<object, bool>(JSApplicationState.SearchList, searching)
            });
            // Waits until the reported state's SearchList flag matches the requested value.
            _inbox.Take(JSMessageNames.ApplicationState, m => ((JSApplicationState)m.Data).HasFlag(JSApplicationState.SearchList) == searching);
        }

        [Fact]
        public void ScrollingToTheEndOfSearchResultsAddsNoPageOfTheSelectedList()
        {
            FileItemList personal = SignUp("ike@example.org");
            // 51 folders is one more than the first page of 50, so exactly one item is left for
            // the next page, as Assert.Single checks.
            for (int i = 0; i < 51; i++)
            {
                WebAPI.CreateLibraryFolder("f" + i, null, false);
            }
            // The list shown at once, then its first page of 50 from the server.
            Send(JSMessageNames.LoadList, "Personal");
            _inbox.Take(JSMessageNames.SetupListSource);
            _inbox.Take(JSMessageNames.SetupListSource);

            Send(JSMessageNames.Search, "f1");
            // The search results come as a new list object, not the personal list.
            Assert.NotSame(personal, _inbox.Take(JSMessageNames.SetupListSource).Data);
            SetSearching(true);
            Send(JSMessageNames.LoadMoreOnList);
            // Two seconds with no UpdateListSource is taken as no page being added.
            Assert.Null(_inbox.TryTake(JSMessageNames.UpdateListSource, 2000));

            // Back on the list, its next page comes.
            SetSearching(false);
            Send(JSMessageNames.LoadMoreOnList);
            Assert.Single((FileItemList)_inbox.Take(JSMessageNames.UpdateListSource).Data);
        }
    }
}
