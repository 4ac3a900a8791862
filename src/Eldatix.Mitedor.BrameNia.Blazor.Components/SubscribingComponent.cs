using Microsoft.AspNetCore.Components;

using Eldatix.Mitedor.Common.Localization;
using System.Globalization;

namespace Eldatix.Mitedor.BrameNia.Blazor.Components
{
    public abstract class SubscribingComponent : ComponentBase, IDisposable
    {
        private CultureInfo m_componentUICulture = null;
        private CultureInfo m_componentCulture = null;
        private CancellationTokenSource ComponentCancellationSource = new();

        [Inject] protected ILocalizer R { get; set; }
        [Inject] protected IAppCulture AppCultureProp { get; set; }
        protected CancellationToken CancelSubscriptionToken { get; private set; }

        protected override void OnInitialized()
        {
            this.m_componentUICulture = CultureInfo.CurrentUICulture;
            this.m_componentCulture = CultureInfo.CurrentCulture;

            CancelSubscriptionToken = ComponentCancellationSource.Token;
            base.OnInitialized();
        }

        protected Task InvokeAsyncWithCulture(Action workItem)
        {
            //see https://learn.microsoft.com/en-us/dotnet/api/system.globalization.cultureinfo.currentculture
            //The current culture is a process-wide setting. In server apps, changing the value of the CurrentCulture property can affect the culture 
            //of other threads. If you are testing the culture of an application, you should do the following:
            //·Set the value of the CurrentCulture property only at the beginning of testing.
            //·Perform all tests.
            //·Restore the CurrentCulture property to its original value before the testing is complete.

            return InvokeAsync(() =>
            {
                DispatchWithCulture(workItem);
            });
        }

        private void DispatchWithCulture(Action workItem)
        {
            //Current culture in this thread.
            if (AppCultureProp.IsServerContext == false)
            {
                if (CultureInfo.CurrentUICulture.Name != AppCultureProp.UICulture.Name)
                {
                    CultureInfo.CurrentUICulture = AppCultureProp.UICulture;
                }
            }
            else
            {
                if (m_componentUICulture != null)
                {
                    CultureInfo.CurrentUICulture = m_componentUICulture;
                }
                //Else do nothing, to stop overriden by wrong components.
            }
            if (AppCultureProp.IsServerContext == false)
            {
                if (CultureInfo.CurrentCulture.Name != AppCultureProp.UICulture.Name)
                {
                    CultureInfo.CurrentCulture = AppCultureProp.UICulture;
                }
            }
            else
            {
                if (m_componentCulture != null)
                {
                    CultureInfo.CurrentCulture = m_componentCulture;
                }

            }
            workItem.Invoke();
        }

        protected Task InvokeAsyncWithCulture(Func<Task> workItem)
        {
            return InvokeAsync(() =>
            {
                return DispatchWithCulture(workItem);
            });
        }
        private Task DispatchWithCulture(Func<Task> workItem)
        {
            //Current culture in this thread.
            if (AppCultureProp.IsServerContext == false)
            {
                if (CultureInfo.CurrentUICulture.Name != AppCultureProp.UICulture.Name)
                {
                    CultureInfo.CurrentUICulture = AppCultureProp.UICulture;
                }
            }
            else
            {
                if (m_componentUICulture != null)
                {
                    CultureInfo.CurrentUICulture = m_componentUICulture;
                }
                //Else do nothing, to stop overriden by wrong components.
            }
            if (AppCultureProp.IsServerContext == false)
            {
                if (CultureInfo.CurrentCulture.Name != AppCultureProp.UICulture.Name)
                {
                    CultureInfo.CurrentCulture = AppCultureProp.UICulture;
                }
            }
            else
            {
                if (m_componentCulture != null)
                {
                    CultureInfo.CurrentCulture = m_componentCulture;
                }

            }

            return workItem.Invoke();
        }

        public virtual void Dispose()
        {
            this.UnsubscribeData();
        }

        protected virtual void UnsubscribeData()
        {
            ComponentCancellationSource.Cancel();
            ComponentCancellationSource.Dispose();
            ComponentCancellationSource = new CancellationTokenSource();
            CancelSubscriptionToken = ComponentCancellationSource.Token;
        }

        protected bool SetValue<T>(ref T storage, T value)
        {
            if (object.Equals(storage, value))
            {
                return false;
            }

            storage = value;
            this.InvokeAsyncWithCulture(StateHasChanged);
            return true;
        }
    }
}
