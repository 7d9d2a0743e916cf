/*
 * Builds the nodes of the project catalog tree. ProjectItemView follows
 * ProjectManager.ProjectChanged and, when a project is loaded, yields group nodes whose selector
 * lambdas read the project's collections when their children are loaded. GroupItemView turns each
 * value into a child view of the given type through its parameterless constructor. AgentsItemView
 * rebuilds its children whenever the agent catalog changes. The deletable entity views remove
 * their value from the owning TestProject, found by walking up the tree, detach themselves from
 * the parent node and close any open document for the value.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using FontAwesome5;
using WebAppTester.Core;
using WebAppTester.Entities;

namespace WebAppTester.UI
{
    [Component]
    public class ProjectItemView : TypedItemView<TestProject>, IRootItemView
    {
        readonly ProjectManager _projectManager;

        readonly IList<ITestAction> _globalActions;

        public ProjectItemView(ProjectManager projectManager)
        {
            _projectManager = projectManager;
            _projectManager.ProjectChanged += OnProjectChanged;
            Value = _projectManager.Project;
            UpdateItem();
        }

        void OnProjectChanged(object sender, EventArgs e)
        {
            Value = _projectManager.Project;
            UpdateItem();
        }

        public override void UpdateItem()
        {
            // With no project this gives "Project - [Empty]".
            Name = $"Project - {Value?.Name ?? "[Empty]"}";
        }

        protected override IEnumerable<ItemView> GetChildren()
        {
            // No project means no children at all, not empty group nodes.
            if (Value != null)
            {
                // The lambdas read Value when the group loads its children, so they see the
                // project current at that time rather than at construction.
                yield return new GroupItemView<WebTest, WebTestItemView>("Tests", () => Value.Tests);
                yield return new GroupItemView<ITestAction, TestActionItemView>("Actions", () => Value.Actions);
                yield return new GroupItemView<TestBrowser, TypedItemView<TestBrowser>>("Browsers", () => Value.Browsers);
                yield return new GroupItemView<Entities.TestUsers, TestUsersItemView>("Users", () => Value.Users);
                yield return new GroupItemView<TestEnvironment, EnvironmentItemView>("Environments", () => Value.Environments);
            }
        }

        /// <summary>
        /// The project root uses 0 and the agents root 1 for ordering among root items.
        /// </summary>
        public int SortPosition => 0;
    }

    [Component]
    public class AgentsItemView : ItemView, IRootItemView
    {
        ITestAgentCatalog _catalog;
        public AgentsItemView(ITestAgentCatalog catalog)
        {
            Name = "Agents";
            Icon = Utils.CreateIcon(EFontAwesomeIcon.Solid_Broadcast_Tower, Utils.Color("#26a69a")) ;
            _catalog = catalog;
            _catalog.Changed += OnChanged;
        }

        void OnChanged(object sender, System.EventArgs e)
        {
            // Agents reported through the broker arrive off the UI thread.
            Utils.InvokeUI(async () => await UpdateChildrenAsync(false));
        }

        protected override IEnumerable<ItemView> GetChildren()
        {
            // ToArray reads the agent list once at load time instead of each time the result is
            // enumerated.
            return _catalog.GetAgents().Select(a => new AgentItemView(a)).ToArray();
        }

        public int SortPosition => 1;
    }

    public class EnvironmentItemView : TypedItemView<TestEnvironment>, IViewProvider, IDelete
    {
        /// <summary>
        /// The parameterless constructor is required by GroupItemView's new() constraint; the group
        /// sets Value afterwards.
        /// </summary>
        public EnvironmentItemView()
        {
            Icon = Utils.CreateIcon(EFontAwesomeIcon.Solid_Building, Brushes.SlateGray);
        }

        public object GetView(ViewScope scope)
        {
            return new EnvironmentEditorPanel(Value);
        }

        public bool CanDelete() => true;

        /// <summary>
        /// The entity leaves the project's Environments list first, then the node leaves its
        /// parent's ChildItems, then selection is cleared and any document for the value is closed.
        /// </summary>
        public Task DeleteAsync()
        {
            var projItem = this.FindParentByValue<TestProject>();
            var proj = (TestProject)projItem.Value;
            proj.Environments.Remove(Value);
            ((ItemView)Parent).ChildItems.Remove(this);
            IsSelected = false;
            Services.GetService<IDocumentManager>().CloseDocument(Value);
            return Task.CompletedTask;
        }
    }

    public class GroupItemView<TChild, TChildItem> : TypedItemView<string> where TChildItem : TypedItemView<TChild>, new()
    {
        private readonly Func<Task<IEnumerable<TChild>>> _childSelector;

        /// <summary>
        /// The synchronous selector is wrapped, not called: it runs inside Task.FromResult each
        /// time children load, so both constructors share one async path.
        /// </summary>
        public GroupItemView(string name, Func<IEnumerable<TChild>> childSelector) : this(name, () => Task.FromResult(childSelector()))
        {
        }

        public GroupItemView(string name, Func<Task<IEnumerable<TChild>>> childSelector)
        {
            _childSelector = childSelector;
            _name = name;
            Icon = Utils.CreateIcon(EFontAwesomeIcon.Solid_Folder, Utils.Color("#ffe082"));
        }

        protected override async Task<IEnumerable<ItemView>> GetChildrenAsync()
        {
            var values = await _childSelector();

            // A null collection yields an empty child list instead of an error.
            if (values == null)
            {
                return Enumerable.Empty<ItemView>();
            }

            // Select is lazy, so child views are created as the result is enumerated, and a second
            // enumeration builds new instances.
            return values.Select(a =>
            {
                var item = new TChildItem();
                item.Value = a;
                return item;
            });
        }
    }

    public class WebTestItemView : TypedItemView<WebTest>, IViewProvider, IDelete
    {
        public WebTestItemView()
        {
            Icon = Utils.CreateIcon(EFontAwesomeIcon.Solid_VialCircleCheck, Brushes.SlateGray);
        }

        protected override IEnumerable<ItemView> GetChildren()
        {
            var projectManager = Services.GetService<ProjectManager>();

            // Without a Results list the node falls back to the base children.
            if (projectManager.Project.Results == null)
                return base.GetChildren();

            // Only results whose WebTestId matches this test, oldest StartTime first, each wrapped
            // in a TestResultItemView.
            return projectManager.Project.Results
                .Where(a => a.WebTestId == Value.Id)
                .OrderBy(a => a.StartTime)
                .Select(a => new TestResultItemView(a));
        }

        public object GetView(ViewScope scope)
        {
            return new WebTestEditorPanel(Value);
        }

        public bool CanDelete() => true;

        /// <summary>
        /// Same steps as the environment node, applied to the project's Tests list.
        /// </summary>
        public Task DeleteAsync()
        {
            var projItem = this.FindParentByValue<TestProject>();
            var proj = (TestProject)projItem.Value;
            proj.Tests.Remove(Value);
            ((ItemView)Parent).ChildItems.Remove(this);
            IsSelected = false;
            Services.GetService<IDocumentManager>().CloseDocument(Value);
            return Task.CompletedTask;
        }
    }

    public class TestResultItemView : TypedItemView<TestResult>, IViewProvider, IDelete
    {
        public TestResultItemView(TestResult value)
        {
            Value = value;
            Icon = Utils.CreateIcon(EFontAwesomeIcon.Solid_HandSparkles, Utils.Color("#81c784"));
        }

        public bool CanDelete() => true;

        /// <summary>
        /// Results are removed through TestProject.DeleteTest rather than a list, and selection is
        /// cleared before anything else.
        /// </summary>
        public Task DeleteAsync()
        {
            IsSelected = false;
            var projItem = this.FindParentByValue<TestProject>();
            var proj = (TestProject)projItem.Value;
            proj.DeleteTest(Value);
            ((ItemView)Parent).ChildItems.Remove(this);
            Services.GetService<IDocumentManager>().CloseDocument(Value);
            return Task.CompletedTask;
        }

        public object GetView(ViewScope scope)
        {
            return new TestResultPanel(Value);
        }
    }

    public class TestActionItemView : TypedItemView<ITestAction>, IDelete
    {
        ActionEditorPanel _editor;
        /// <summary>
        /// Needed for the new() constraint of the Actions group.
        /// </summary>
        public TestActionItemView()
        {
        }

        public TestActionItemView(ITestAction action)
        {
            Value = action;
        }

        public ITestAction RealAction()
        {
            if (Value is ReferenceAction refAction)
                return refAction.Resolve();
            else
                return Value;
        }

        /// <summary>
        /// Children come from the resolved action, so a reference node lists the actions of its
        /// target container.
        /// </summary>
        protected override Task<IEnumerable<ItemView>> GetChildrenAsync()
        {
            var action = RealAction();
            if (action is ITestActionContainer container)
                return Task.FromResult(container.Actions.Select(a => new TestActionItemView(a)).OfType<ItemView>());
            else
                return base.GetChildrenAsync();
        }

        /// <summary>
        /// Only actions nested in a container node can be deleted; top-level actions sit under a
        /// GroupItemView, so Parent is not a TestActionItemView and this returns false.
        /// </summary>
        public bool CanDelete()
        {
            var parentItem = Parent as TestActionItemView;
            return parentItem != null && parentItem.RealAction() is ITestActionContainer;
        }

        public Task DeleteAsync()
        {
            if (!CanDelete())
                return Task.CompletedTask;

            var parent = (TestActionItemView)Parent;
            var cont = (ITestActionContainer)parent.RealAction();
            // Removal edits the parent's resolved container, so under a reference node it changes
            // the target action's list.
            cont.Remove(Value);
            (parent).ChildItems.Remove(this);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Passes through to the action and calls OnPropertyChanged only when the value actually
        /// changes.
        /// </summary>
        public bool IsActive
        {
            get => Value.IsActive;
            set
            {
                if (Value.IsActive == value)
                    return;

                Value.IsActive = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Created on first access and reused, so each node keeps one editor panel.
        /// </summary>
        public ActionEditorPanel Editor
        {
            get
            {
                if (_editor == null)
                {
                    _editor = new ActionEditorPanel(this);
                }
                return _editor;
            }
        }
    }

    public class TestControllerItemView : TypedItemView<ITestController>
    {
        public TestControllerItemView(ITestController value)
        {
            Value = value;
            Icon = Utils.CreateIcon(EFontAwesomeIcon.Solid_ClockRotateLeft, Brushes.SlateGray);
            // The name shows the start time as day/month/year with 24-hour time and seconds.
            Name = $"Test {value.StartTime:dd/MM/yyyy HH:mm:ss}";
        }
    }

    public class TestUsersItemView : TypedItemView<Entities.TestUsers>, IViewProvider, IDelete
    {
        public TestUsersItemView()
        {
            Icon = Utils.CreateIcon(EFontAwesomeIcon.Solid_UserFriends, Brushes.SlateGray);
        }

        public object GetView(ViewScope scope)
        {
            return new UsersEditorPanel(Value);
        }

        public bool CanDelete() => true;

        /// <summary>
        /// Same steps as the environment node, applied to the project's Users list.
        /// </summary>
        public Task DeleteAsync()
        {
            var projItem = this.FindParentByValue<TestProject>();
            var proj = (TestProject)projItem.Value;
            proj.Users.Remove(Value);
            ((ItemView)Parent).ChildItems.Remove(this);
            IsSelected = false;
            Services.GetService<IDocumentManager>().CloseDocument(Value);
            return Task.CompletedTask;
        }
    }
}
