using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.JSInterop;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.BrameNia.Blazor.Components.Modal;

namespace Eldatix.Mitedor.BrameNia.Blazor.Components.Navigation
{
	/// <summary>
    /// <see cref="NavMenu"/> is a component that renders a navigation bar with icons.
    /// It is using <see cref="IActivePageProvider"/> to get navigation menu items.
    /// </summary>
    public class NavMenu : SubscribingComponent, IAsyncDisposable
    {
	    #nullable disable
        /// <summary>
        /// Gets or sets the <see cref="IJSRuntime"/> instance used for JavaScript interop.
        /// </summary>
        [Inject]
        public IJSRuntime JS { get; set; }

        /// <summary>
        /// Gets or sets the navigation manager for the application.
        /// </summary>
        [Inject]
        public NavigationManager navigationManager { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="NavigationControl"/> instance used to manage navigation states.
        /// </summary>
        [Inject]
        public NavigationControl navigationControl { get; set; }

        /// <summary>
        /// Gets or sets the provider for active page information used by <see cref="NavMenu"/> for rendering of the menu items.
        /// </summary>
        [Inject]
        public IActivePageProvider activePageProvider { get; set; }

        // Variable to store the current active snake id
        private SnakeIndex ActiveSnakeId { get; set; } = new SnakeIndex(0);

        // Variable to store the active snake id of the previous rendering
        private SnakeIndex PreviousSnakeId { get; set; } = new SnakeIndex(0);

        // Reference to the JS module for the NavMenu component
        private IJSObjectReference jsModule;
        
        // Reference to the .NET object for the NavMenu component
        private DotNetObjectReference<NavMenu> dotNetReference;
        
       // Generic modal component instance. Stores a reference to the ModalGeneric instance in the NavMenu.razor markup. Used to display confirmation if needed.
        private ModalGeneric confirmationModal;

        //An EventCallback for handling navigation requests
		// It corresponds to the HandleNavigationRequest method
        private EventCallback<string> HandleNavigation;

        // Whether the NavMenu container has bigger width (for big screens) or not
        private bool IsExpanded { get; set; }

		// The last URI (before another navigation) to see if it is possible to navigate back if it is not in the menu
        private string lastUri = string.Empty;
        
        // Unique identifier for the size container that is used for obtaining available size for filling with menu items 
        private string sizeContainerId =  "NavBarSizeContainer_" + Guid.NewGuid().ToString();

        // Object for sync of create menu item list method to prevent race conditions
        private readonly object createMenuItemListSyncObject = new object();
        
        // Dictionaries to store the top and bottom menu items
        private Dictionary<SnakeIndex, INavMenuItem> topMenuItems = new();
        private Dictionary<SnakeIndex, INavMenuItem> bottomMenuItems = new();

        // The target location for the navigation to confirm in the modal
        private string navigationTargetLocation = string.Empty;

        // Number of menu items that fit into the NavMenu
        private int fitsNumberOfElements = 2;

        // toggles the IsExpanded variable
        private void toggleExpand()
        {
            IsExpanded = !IsExpanded;
        }

        // Creates the menu item lists
        // This method is responsible for partitioning and caching the menu items based on the actual size of the navigation bar
        private void CreateMenuItemLists()
        {
            // Lock to prevent race conditions
            lock (createMenuItemListSyncObject)
            {
                PreviousSnakeId = ActiveSnakeId;
                
                var topMenuItemsArray = activePageProvider.GetTopMenuItems()?.ToArray() ?? Array.Empty<INavMenuItem>();
                var bottomMenuItemsArray = activePageProvider.GetBottomMenuItems()?.ToArray() ?? Array.Empty<INavMenuItem>();

                // 1. Show the navMenu area as much items it can
                var fitsLength = Math.Max(1, fitsNumberOfElements);

                // 2. Log the number of items that fit
                if (Log.CheckLogLevel(LogLevel.Debug))
                {
                    Log.Write(LogLevel.Debug, "Number of top menu items: {0}", fitsLength);
                }

                var visibleItems = new List<INavMenuItem>();
                if (fitsLength < topMenuItemsArray.Where(mi => mi.ItemType != NavMenuItemType.Separator).Count()) 
                {
                    // 3. No fit: the last visible place is converted to a more group item
                    fitsLength = Math.Max(0, fitsLength = fitsLength - 1); // 3.1 Show all items up except the last one (- 1)

                    // 3.2 Items up to the number in fitsLength will be visible directly
                    int index = 0;
                    for (var separatorsNumber = 0; index < fitsLength + separatorsNumber; index++)
                    {
                        visibleItems.Add(topMenuItemsArray[index]);
                        if (topMenuItemsArray[index].ItemType == NavMenuItemType.Separator)
                        {
                            separatorsNumber++;
                        }
                    }

                    // Array that contains more group items
                    var moreItems = new List<INavMenuItem>();

                    // 3.3 Move remaining items to the more group items
                    for (; index < topMenuItemsArray.Length; index++)
                    {
                        var item = topMenuItemsArray[index];
                        moreItems.Add(item);

                        // If the item is the current or the recently visited item, try to add it in the visible area of the nav bar.
                        // If there is no space, it stays in the more group.
                        if (item is NavMenuLink link)
                        {
                            var isCurrentMenuItem = navigationManager.ToBaseRelativePath(navigationManager.Uri) == link.HrefLink;

                            var isLastVisitedMenuItem = !string.IsNullOrEmpty(lastUri) && navigationManager.ToBaseRelativePath(lastUri) == link.HrefLink;

                            if (visibleItems.Count > 0 && (isCurrentMenuItem || isLastVisitedMenuItem))
                            {
                                var lastVisibleItem = visibleItems.Last();

                                if (lastVisibleItem is NavMenuLink previousLink && navigationManager.ToBaseRelativePath(navigationManager.Uri) != previousLink.HrefLink)
                                {
                                    moreItems.Insert(0, lastVisibleItem);
                                    visibleItems.Remove(lastVisibleItem);

                                    visibleItems.Add(item);
                                    moreItems.Remove(item);

                                    if (!isLastVisitedMenuItem)
                                    {
                                        // This is to prevent the resetting of the last uri when bootstrapping the page
                                        lastUri = navigationManager.Uri;
                                    }
                                }
                            }
                        }
                    }

                    visibleItems.Add(new NavMenuGroup(string.Empty, "more_horiz", NavMenuGroupType.OverflowItems, moreItems.ToArray()));
                } 
                else
                {
                    visibleItems.AddRange(topMenuItemsArray);
                }

                int keyIndex = 0;
                topMenuItems = visibleItems.ToDictionary(nmi => new SnakeIndex(keyIndex++));
                bottomMenuItems = bottomMenuItemsArray.ToDictionary(nmi => new SnakeIndex(keyIndex++));

                ActiveSnakeId = topMenuItems.Concat(bottomMenuItems).ToDictionary(kv => kv.Key, kv => kv.Value).GetSnakeIndexFromRelativeUri(navigationManager.ToBaseRelativePath(navigationManager.Uri));
            }
        }

        // OnAfterRenderAsync is a lifecycle method that is called after the component has been rendered.
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Call the base OnAfterRender method
            base.OnAfterRender(firstRender);

            // Check if it's the first render of the component
            if (firstRender)
            {
                // Create a DotNetObjectReference to the current instance of NavMenu
                dotNetReference = DotNetObjectReference.Create(this);

                // Import the JavaScript module for the NavMenu component
                jsModule = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/Eldatix.Mitedor.BrameNia.Blazor.Components/Navigation/NavMenu.razor.js");

                // Set up the observer for the NavMenu component
                await jsModule.InvokeVoidAsync("setupObserver", dotNetReference, nameof(UpdateNumberOfItems), sizeContainerId);
            }
        }

        // A method to update the number of items to fit the fixed size of the navigation bar
        [JSInvokable]
        public void UpdateNumberOfItems(int itemCount)
        {
            if (itemCount != fitsNumberOfElements)
            {
                fitsNumberOfElements = itemCount;
                CreateMenuItemLists();
                // Use InvokeAsyncWithCulture to trigger re-rendering in a thread-safe manner
                InvokeAsyncWithCulture(StateHasChanged);
            }
        }

        /// <summary>
        /// OnInitialized is a lifecycle method that is called after the component has been initialized. Override of the OnInitialized base method. Include extra behaviour for the component such as custom event callback from JS and subscribing to events.
        /// </summary>
        protected override void OnInitialized()
        {
            HandleNavigation = EventCallback.Factory.Create<string>(this, HandleNavigationRequest);
            activePageProvider.ActivePagesChanged += ActivePagesChanged;
            navigationManager.LocationChanged += NavigationManager_LocationChanged;

            base.OnInitialized();
        }

        // A method to handle the location change event
        // This corresponds to the location change in NavigationManager from anywhere in the code
        private void NavigationManager_LocationChanged(object sender, LocationChangedEventArgs e)
        {
            if (Log.CheckLogLevel(LogLevel.Information))
            {
                Log.Write(LogLevel.Information, "Navigation manager changed location: {0}", e.Location);
            }
            
            CreateMenuItemLists();

            // Use InvokeAsyncWithCulture to trigger re-rendering in a thread-safe manner
            InvokeAsyncWithCulture(StateHasChanged);
        }

        // Handling the request for navigation from the NavMenu
        // This method is responsible for the navigation restrictions of the state in navigationControl instance
        private void HandleNavigationRequest(string hrefLink)
        {
            switch (navigationControl.NavigationState)
            {
                case NavigationRestriction.None:
                    Navigate(hrefLink);
                    break;
                case NavigationRestriction.Confirm:
                    navigationTargetLocation = hrefLink;
                    confirmationModal?.Activate();
                    break;
                case NavigationRestriction.Blocked:
                default:
                    break;
            }
        }

        // This method is responsible for navigation to the link provided
        private void Navigate(string hrefLink)
        {
            // This is going to cause LocationChanged to fire which will run CreateMenuItemLists()
            navigationManager.NavigateTo(hrefLink, false, false);
        }

        // A method that handles the response from the confirmation modal
        private void OnModalResponse(bool navigate)
        {
            if (navigate)
            {
                Navigate(navigationTargetLocation);
                navigationTargetLocation = string.Empty;
            }
        }

        // A method to handle the change in active pages when <see cref="IActivePageProvider.ActivePagesChanged"/> event happens
        // This method also triggers navigating the user somewhere else
        private void ActivePagesChanged(object sender, ActivePagesChangedEventArgs args)
        {
            var currentPath = navigationManager.ToBaseRelativePath(navigationManager.Uri);
            var top = activePageProvider.GetTopMenuItems()?
                .GetAll()
                .Where(item => item is NavMenuLink)
                .Cast<NavMenuLink>()
                .ToArray() ?? Array.Empty<NavMenuLink>();
            var bottom = activePageProvider.GetBottomMenuItems()?
                .GetAll()
                .Where(item => item is NavMenuLink)
                .Cast<NavMenuLink>()
                .ToArray() ?? Array.Empty<NavMenuLink>();

            if (!(top.Any(link => link.HrefLink == currentPath) || bottom.Any(link => link.HrefLink == currentPath)) &&
                !string.IsNullOrEmpty(args.NavigateTo))
            {
                Navigate(args.NavigateTo);
            }
            else
            {
                CreateMenuItemLists();

                // Use InvokeAsyncWithCulture to trigger re-rendering in a thread-safe manner
                InvokeAsyncWithCulture(StateHasChanged);
            }
        }

        /// <summary>
        /// DisposeAsync is a lifecycle method that is called when the component is disposed.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (jsModule != null)
            {
                try
                {
                    await jsModule.DisposeAsync();
                }
                catch (JSDisconnectedException)
                {
                    //OK - the JS is already gone
                }
            }
            if (dotNetReference != null)
            {
                dotNetReference.Dispose();
            }
            activePageProvider.ActivePagesChanged -= ActivePagesChanged;
            navigationManager.LocationChanged -= NavigationManager_LocationChanged;

            // Dispose of the component (clean the references of the subscribed component)
            Dispose();
        }

        /// <summary>
        /// Renders the navigation bar with the top and bottom menu sections and the navigation confirmation modal.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "container-side-navbar py-2 bg-dark text-light shadow-sm " + (IsExpanded ? "container-side-navbar--expanded" : string.Empty) + " ");
            builder.AddAttribute(2, "b-gly9f5zp09");

            builder.OpenComponent<CascadingValue<SnakeIndex>>(3);
            builder.AddComponentParameter(4, "Name", "ActiveSnakeId");
            builder.AddComponentParameter(5, "Value", ActiveSnakeId);
            builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(activeBuilder =>
            {
                activeBuilder.OpenComponent<CascadingValue<SnakeIndex>>(7);
                activeBuilder.AddComponentParameter(8, "Name", "PreviousSnakeId");
                activeBuilder.AddComponentParameter(9, "Value", PreviousSnakeId);
                activeBuilder.AddComponentParameter(10, "ChildContent", (RenderFragment)(previousBuilder =>
                {
                    previousBuilder.OpenComponent<CascadingValue<EventCallback<string>>>(11);
                    previousBuilder.AddComponentParameter(12, "Name", "HandleNavigation");
                    previousBuilder.AddComponentParameter(13, "Value", HandleNavigation);
                    previousBuilder.AddComponentParameter(14, "ChildContent", (RenderFragment)(sectionBuilder =>
                    {
                        sectionBuilder.OpenElement(15, "div");
                        sectionBuilder.AddAttribute(16, "id", sizeContainerId);
                        sectionBuilder.AddAttribute(17, "class", "position-relative top");
                        sectionBuilder.AddAttribute(18, "b-gly9f5zp09");
                        sectionBuilder.OpenElement(19, "div");
                        sectionBuilder.AddAttribute(20, "class", "top position-absolute");
                        sectionBuilder.AddAttribute(21, "b-gly9f5zp09");
                        sectionBuilder.OpenComponent<NavMenuSection>(22);
                        sectionBuilder.AddComponentParameter(23, "NavMenuItems", topMenuItems);
                        sectionBuilder.CloseComponent();
                        sectionBuilder.CloseElement();
                        sectionBuilder.CloseElement();
                        sectionBuilder.AddMarkupContent(24, "\r\n\r\n                ");
                        sectionBuilder.OpenElement(25, "div");
                        sectionBuilder.AddAttribute(26, "class", "bottom");
                        sectionBuilder.AddAttribute(27, "b-gly9f5zp09");
                        sectionBuilder.OpenComponent<NavMenuSection>(28);
                        sectionBuilder.AddComponentParameter(29, "NavMenuItems", bottomMenuItems);
                        sectionBuilder.CloseComponent();
                        sectionBuilder.CloseElement();
                    }));
                    previousBuilder.CloseComponent();
                }));
                activeBuilder.CloseComponent();
            }));
            builder.CloseComponent();

            builder.CloseElement();
            builder.AddMarkupContent(30, "\r\n\r\n");

            builder.OpenComponent<ModalGeneric>(31);
            builder.AddComponentParameter(32, "ExitEvent", EventCallback.Factory.Create<bool>(this, OnModalResponse));
            builder.AddComponentParameter(33, "IsCloseButtonHidden", true);
            builder.AddComponentParameter(34, "IsCancelButtonHidden", false);
            builder.AddComponentParameter(35, "IsVerifyButtonHidden", false);
            builder.AddComponentParameter(36, "IsVerifyButtonColoredAsDanger", true);
            builder.AddComponentParameter(37, "TextButtonCancel", (string)R["Common_GoBack"]);
            builder.AddComponentParameter(38, "TextButtonVerify", (string)R["Navigate_Confirmation_Navigate"]);
            builder.AddComponentParameter(39, "ModalSize", ModalSize.Default);
            builder.AddComponentParameter(40, "TextTitle", (string)R["Navigate_Confirmation_Title"]);
            builder.AddAttribute(41, "ChildContent", (RenderFragment)(modalBuilder =>
            {
                modalBuilder.AddContent(42, (string)R["Navigate_Confirmation_Text"]);
            }));
            builder.AddComponentReferenceCapture(43, value => confirmationModal = (ModalGeneric)value);
            builder.CloseComponent();
        }
    }
}
