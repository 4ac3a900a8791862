/*
 * Renders an edit form for one calibration set: a name box, a read-only last-modified box, a
 * sensor-type select, a calibration-type select whose options depend on the sensor type, and
 * either a list editor for the calibration values or a button that creates that list. Each input
 * writes straight into the CalibrationSet passed in, so the caller's object changes in place. Only
 * edits to the calibration values run UpdateLastModified, which stamps the set, reports the new
 * time through CalibrationSetUpdated and re-renders this editor. The last-modified box then shows
 * the new time. With no CalibrationSet, nothing is rendered.
 */
#pragma warning disable CS8618
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Forms;

using Eldatix.Mitedor.BrameNia.Electronics.Sensors;
using Eldatix.Mitedor.BrameNia.Tooling.Calibration;
using Eldatix.Mitedor.Common.Blob;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Settings.Tools.Jalvono
{
    public class CalibrationSetEditor : ComponentBase
    {
        #region AutoProperties

        /// <summary>
        /// The set being edited; it is changed in place. While it is null the component renders
        /// nothing and UpdateLastModified does nothing.
        /// </summary>
        [Parameter]
        public CalibrationSet CalibrationSet { get; set; }

        /// <summary>
        /// Called with the set's new LastModified value each time UpdateLastModified runs; may be
        /// left unset.
        /// </summary>
        [Parameter]
        public Action<DateTime> CalibrationSetUpdated { get; set; }

        /// <summary>
        /// A random 32-hex-digit id for each editor instance. It is the prefix of every id/for pair
        /// below, so labels stay tied to their own inputs when several editors share one page.
        /// </summary>
        private string uId = Guid.NewGuid().ToString("N");

        /// <summary>
        /// Runs when the nested DoubleListEditor reports a change to the calibration values. The
        /// stamp has to come before the callback so that the callback receives the new time.
        /// </summary>
        private void UpdateLastModified()
        {
            if (CalibrationSet != null)
            {
                CalibrationSet.UpdateLastModified();
                // If LastModified is still null after the stamp, the callback receives
                // default(DateTime) rather than null.
                CalibrationSetUpdated?.Invoke(CalibrationSet.LastModified.GetValueOrDefault());
                // The change was handled by the child list editor, and its event callbacks
                // re-render only that child. This editor has to be told to re-render so the
                // last-modified box shows the new time. InvokeAsync runs the render on the
                // renderer's context, and the returned task is not awaited.
                _ = InvokeAsync(StateHasChanged);
            }
        }

        #endregion autoproperties

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            if (CalibrationSet != null)
            {
                #region h1
                __builder.OpenElement(0, "div");
                __builder.AddAttribute(1, "class", "mb-1");
                __builder.OpenElement(2, "label");
                __builder.AddAttribute(3, "for", uId + "-name");
                __builder.AddAttribute(4, "class", "form-label");
                __builder.AddContent(5, "Name");
                __builder.CloseElement();
                __builder.AddMarkupContent(6, "\n        ");
                // InputText and InputSelect need a cascading EditContext, so this editor must sit
                // inside an EditForm or something that supplies one further up. ValueExpression
                // names the bound property for that context's validation.
                __builder.OpenComponent<InputText>(7);
                __builder.AddComponentParameter(8, "id", (object)(uId + "-name"));
                __builder.AddComponentParameter(9, "class", (object)"form-control");
                __builder.AddComponentParameter(10, "Value", (object)RuntimeHelpers.TypeCheck<string>(CalibrationSet.Name));
                // Each change assigns the text straight to CalibrationSet.Name; it does not call
                // UpdateLastModified.
                __builder.AddComponentParameter(11, "ValueChanged", (object)RuntimeHelpers.TypeCheck<EventCallback<string>>(EventCallback.Factory.Create<string>((object)this, RuntimeHelpers.CreateInferredEventCallback((object)this, __value => CalibrationSet.Name = __value, CalibrationSet.Name))));
                __builder.AddComponentParameter(12, "ValueExpression", (object)RuntimeHelpers.TypeCheck<System.Linq.Expressions.Expression<Func<string>>>((() => CalibrationSet.Name)));
                __builder.CloseComponent();
                __builder.CloseElement();
                __builder.AddMarkupContent(13, "\n    ");
                __builder.OpenElement(14, "div");
                __builder.AddAttribute(15, "class", "mb-1");
                __builder.OpenElement(16, "label");
                __builder.AddAttribute(17, "for", uId + "-lastModified");
                __builder.AddAttribute(18, "class", "form-label");
                __builder.AddContent(19, "Last modified");
                __builder.CloseElement();
                __builder.AddMarkupContent(20, "\n        ");
                __builder.OpenElement(21, "input");
                __builder.AddAttribute(22, "id", uId + "-lastModified");
                __builder.AddAttribute(23, "class", "form-control");
                __builder.AddAttribute(24, "type", "text");
                __builder.AddAttribute(25, "disabled");
                // Shows the stored time converted to local time, for example a UTC value of 12:00
                // shows as 14:00 on a machine at UTC+2. When LastModified is null the attribute
                // value is null, so the box shows no value.
                __builder.AddAttribute(26, "value", CalibrationSet.LastModified.HasValue ? (DateTime?)CalibrationSet.LastModified.GetValueOrDefault().ToLocalTime() : default(DateTime?));
                __builder.CloseElement();
                __builder.CloseElement();
                #endregion h1

                #region calibrationTypeId
                __builder.AddMarkupContent(27, "\n    ");
                __builder.OpenElement(28, "div");
                __builder.AddAttribute(29, "class", "mb-3");
                __builder.OpenElement(30, "label");
                __builder.AddAttribute(31, "for", uId + "-calibrationTypeId");
                __builder.AddAttribute(32, "class", "form-label");
                __builder.AddContent(33, "Calibration type ID");
                __builder.CloseElement();

                #region cases
                // The sensor type picks which enum supplies the calibration-type options. After
                // the sensor select below changes, this editor re-renders and the switch picks the
                // other list. A null sensor type matches no case.
                switch (CalibrationSet.CalibrationSensorTypeId)
                {
                    case (int)CalibrationSensorType.AxialStrainGauge:
                        __builder.OpenComponent<InputSelect<int?>>(34);
                        __builder.AddComponentParameter(35, "id", (object)(uId + "-calibrationTypeId"));
                        __builder.AddComponentParameter(36, "class", (object)"form-control");
                        __builder.AddComponentParameter(37, "Value", (object)CalibrationSet.CalibrationTypeId);
                        __builder.AddComponentParameter(38, "ValueChanged", (object)EventCallback.Factory.Create<int?>((object)this, RuntimeHelpers.CreateInferredEventCallback((object)this, __value => CalibrationSet.CalibrationTypeId = __value, CalibrationSet.CalibrationTypeId)));
                        __builder.AddComponentParameter(39, "ValueExpression", (object)(System.Linq.Expressions.Expression<Func<int?>>)(() => CalibrationSet.CalibrationTypeId));


                        __builder.AddComponentParameter(40, "ChildContent", (object)(RenderFragment)(__builder2 =>
                        {
                            // One option per enum member, in ascending order of underlying value.
                            // The option value is the member's integer, which InputSelect<int?>
                            // stores in CalibrationTypeId, and the text is the member's name.
                            var types = Enum.GetValues(typeof(StrainCalibrationType)).Cast<StrainCalibrationType>().ToList();
                            foreach (var type in types)
                            {
                                __builder2.OpenElement(41, "option");
                                __builder2.AddAttribute(42, "class", "text-end");
                                __builder2.AddAttribute(43, "value", (int)type);
                                __builder2.AddContent(44, type);
                                __builder2.CloseElement();
                            }
                        }));
                        __builder.CloseComponent();
                        break;

                    case (int)CalibrationSensorType.Accelerometer:
                        __builder.OpenComponent<InputSelect<int?>>(45);
                        __builder.AddComponentParameter(46, "id", (object)(uId + "-calibrationTypeId"));
                        __builder.AddComponentParameter(47, "class", (object)"form-control");
                        __builder.AddComponentParameter(48, "Value", (object)CalibrationSet.CalibrationTypeId);
                        __builder.AddComponentParameter(49, "ValueChanged", (object)EventCallback.Factory.Create<int?>((object)this, RuntimeHelpers.CreateInferredEventCallback((object)this, __value => CalibrationSet.CalibrationTypeId = __value, CalibrationSet.CalibrationTypeId)));
                        __builder.AddComponentParameter(50, "ValueExpression", (object)(System.Linq.Expressions.Expression<Func<int?>>)(() => CalibrationSet.CalibrationTypeId));

                        __builder.AddComponentParameter(51, "ChildContent", (object)(RenderFragment)(__builder2 =>
                        {
                            var types = Enum.GetValues(typeof(AccelerometerCalibrationType)).Cast<AccelerometerCalibrationType>().ToList();
                            foreach (var type in types)
                            {
                                __builder2.OpenElement(52, "option");
                                __builder2.AddAttribute(53, "class", "text-end");
                                __builder2.AddAttribute(54, "value", (int)type);
                                __builder2.AddContent(55, type);
                                __builder2.CloseElement();
                            }
                        }));
                        __builder.CloseComponent();
                        break;

                    // For any other or null sensor type, no calibration-type select is rendered;
                    // only the label appears.
                    default:
                        break;
                }
                #endregion cases
                __builder.CloseElement();
                #endregion calibrationTypeId

                #region calibrationSensorTypeId
                __builder.AddMarkupContent(56, "\n    ");
                __builder.OpenElement(57, "div");
                __builder.AddAttribute(58, "class", "mb-3");
                __builder.OpenElement(59, "label");
                __builder.AddAttribute(60, "for", uId + "-calibrationSensorTypeId");
                __builder.AddAttribute(61, "class", "form-label");
                __builder.AddContent(62, "Calibration sensor type ID");
                __builder.CloseElement();
                __builder.AddMarkupContent(63, "\n        ");
                // The option values are the integers of CalibrationSensorType, so choosing one
                // stores that integer in CalibrationSensorTypeId and drives the switch above.
                __builder.OpenComponent<InputSelect<int?>>(64);
                __builder.AddComponentParameter(65, "id", (object)(uId + "-calibrationSensorTypeId"));
                __builder.AddComponentParameter(66, "class", (object)"form-control");
                __builder.AddComponentParameter(67, "Value", (object)CalibrationSet.CalibrationSensorTypeId);
                __builder.AddComponentParameter(68, "ValueChanged", (object)EventCallback.Factory.Create<int?>((object)this, RuntimeHelpers.CreateInferredEventCallback((object)this, __value => CalibrationSet.CalibrationSensorTypeId = __value, CalibrationSet.CalibrationSensorTypeId)));
                __builder.AddComponentParameter(69, "ValueExpression", (object)(System.Linq.Expressions.Expression<Func<int?>>)(() => CalibrationSet.CalibrationSensorTypeId));

                __builder.AddComponentParameter(70, "ChildContent", (object)(RenderFragment)(__builder2 =>
                {
                    var types = Enum.GetValues(typeof(CalibrationSensorType)).Cast<CalibrationSensorType>().ToList();
                    foreach (var type in types)
                    {
                        __builder2.OpenElement(71, "option");
                        __builder2.AddAttribute(72, "class", "text-end");
                        __builder2.AddAttribute(73, "value", (int)type);
                        __builder2.AddContent(74, type);
                        __builder2.CloseElement();
                    }
                }));
                __builder.CloseComponent();
                __builder.CloseElement();
                #endregion calibrationSensorTypeId

                #region calibration
                __builder.AddMarkupContent(75, "<div class=\"mb-1\">Calibration values</div>");
                // A null Calibration is treated as "no values yet" and gets an Add button in place
                // of the list editor.
                if (CalibrationSet.Calibration != null)
                {
                    __builder.OpenComponent<DoubleListEditor>(76);
                    __builder.AddComponentParameter(77, "Data", (object)RuntimeHelpers.TypeCheck<IList<double>>((IList<double>)CalibrationSet.Calibration));
                    __builder.AddComponentParameter(78, "ItemTitleBase", (object)"Calibration value");
                    // The list editor changes the same list object in place and then calls
                    // UpdateLastModified through this delegate.
                    __builder.AddComponentParameter(79, "ListUpdated", (object)new Action(UpdateLastModified));
                    __builder.CloseComponent();
                }
                else
                {
                    __builder.OpenElement(80, "div");
                    __builder.AddAttribute(81, "class", "mb-1");
                    __builder.OpenElement(82, "button");
                    // Creates the list with a single 0 entry. The click re-renders this editor,
                    // which then shows the list editor in place of the button.
                    __builder.AddAttribute(83, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => CalibrationSet.Calibration = new List<double>() { 0 }));
                    __builder.AddAttribute(84, "class", "btn btn-primary d-inline-flex justify-content-center align-content-between");
                    __builder.AddAttribute(85, "type", "button");
                    __builder.AddMarkupContent(86, "<span class=\"material-icons me-2\">add</span>Add");
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                #endregion calibration
            }
        }
    }
}
