// Stand-in for FreshMvvm (not served here): finds a page model's page by name
// (X.PageModels.FooPageModel -> X.Pages.FooPage), builds both through FreshTinyIoC and binds them.
using System;
using FreshTinyIoC;
using Xamarin.Forms;

namespace FreshMvvm
{
    /// <summary>Builds pages for page models.</summary>
    public static class FreshPageModelResolver
    {
        /// <summary>Builds T and its page, calls Init(initData), binds the page and returns it.</summary>
        public static Page ResolvePageModel<T>(object initData = null) where T : FreshBasePageModel
        {
            return ResolvePageModel(typeof(T), initData);
        }

        /// <summary>Non-generic form of ResolvePageModel.</summary>
        public static Page ResolvePageModel(Type pageModelType, object initData)
        {
            var pageName = pageModelType.FullName.Replace("PageModel", "Page");
            var pageType = pageModelType.Assembly.GetType(pageName)
                ?? throw new InvalidOperationException("No page " + pageName + " for " + pageModelType.FullName);
            var page = (Page)FreshTinyIoCContainer.Current.Resolve(pageType);
            var pageModel = (FreshBasePageModel)FreshTinyIoCContainer.Current.Resolve(pageModelType);
            pageModel.CurrentPage = page;
            pageModel.CoreMethods = new PageModelCoreMethods(page, pageModel);
            pageModel.WireEvents(page);
            pageModel.Init(initData);
            page.BindingContext = pageModel;
            return page;
        }
    }

    /// <summary>The navigation stack of a detail page.</summary>
    public class FreshNavigationContainer : NavigationPage
    {
        /// <summary>Starts the stack with the given page.</summary>
        public FreshNavigationContainer(Page page) : base(page)
        {
        }
    }
}
