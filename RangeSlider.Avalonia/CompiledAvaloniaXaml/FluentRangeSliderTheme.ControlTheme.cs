#pragma warning disable CS0105
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl;
using Avalonia.Metadata;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System;
namespace CompiledAvaloniaXaml
{
    public partial class FluentRangeSliderTheme
    {
        private partial class ThemeScope
        {
            /// <summary>
            /// Each call builds a new ControlTheme object tree. The provider must be able to
            /// resolve dynamic resources, because every ProvideValue call below and both deferred
            /// template factories use it. Setters, the template choice and the state styles all
            /// live in one object, so a control that takes this theme gets all of them together.
            /// </summary>
            public static object Build(global::System.IServiceProvider provider) => new global::Avalonia.Styling.ControlTheme
            {
                // The selectors below all start from Nesting(null), which means "the control this
                // theme is applied to". Because of that, they match only RangeSlider instances or
                // their templates, and never other controls that happen to use the same part
                // names.
                TargetType = typeof(global::RangeSlider.Avalonia.Controls.RangeSlider),
                Setters =
                {
                    new global::Avalonia.Styling.Setter
                    {
                        // Each DynamicResourceExtension yields a resource reference rather than a
                        // fixed value. The brush is resolved from the resource tree where the
                        // control sits, and it updates when that resource changes, for example on
                        // a theme variant switch.
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty,
                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension
                        {
                            // If no resource with this key can be found, the property has no value
                            // from this setter. The key spelling must therefore match the key
                            // defined in the resource dictionaries exactly.
                            ResourceKey = "SliderTrackFill"
                        }.ProvideValue(provider)
                    },
                    new global::Avalonia.Styling.Setter
                    {
                        // The thickness comes from a resource like the brushes do, so border width
                        // can be changed in one place by redefining this key.
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.BorderThicknessProperty,
                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension
                        {
                            ResourceKey = "SliderBorderThemeThickness"
                        }.ProvideValue(provider)
                    },
                    new global::Avalonia.Styling.Setter
                    {
                        // This is the normal foreground. The :error style further down sets the
                        // same property while its pseudo-class is active, and it takes precedence
                        // over this base setter during that time.
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty,
                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension
                        {
                            ResourceKey = "SliderTrackValueFill"
                        }.ProvideValue(provider)
                    },
                    new global::Avalonia.Styling.Setter
                    {
                        // Font size is also themed through a resource key rather than a literal
                        // number, which keeps it consistent with other controls that share the
                        // same key.
                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.FontSizeProperty,
                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension
                        {
                            ResourceKey = "ControlContentThemeFontSize"
                        }.ProvideValue(provider)
                    }
                },
                Children =
                {
                    new global::Avalonia.Styling.Style
                    {
                        // Matches the slider itself while it carries the :horizontal pseudo-class.
                        // Its sibling style matches :vertical, so the value of one pseudo-class
                        // decides which of the two templates is set.
                        Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting(null), ":horizontal"),
                        Setters =
                        {
                            new global::Avalonia.Styling.Setter
                            {
                                Property = global::Avalonia.Controls.Primitives.TemplatedControl.TemplateProperty,
                                Value = new global::Avalonia.Markup.Xaml.Templates.ControlTemplate
                                {
                                    // The factory is handed the Build method rather than a built
                                    // control tree. The template content is created each time the
                                    // template is applied, so every slider gets its own parts
                                    // instead of sharing one instance. The provider is passed
                                    // along so dynamic resources inside the template resolve in
                                    // the same way.
                                    Content = global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<global::Avalonia.Controls.Control>(HorizontalTrackTemplate.Build, provider)
                                }
                            }
                        }
                    },
                    new global::Avalonia.Styling.Style
                    {
                        // This mirrors the horizontal branch. Only the pseudo-class and the
                        // template builder differ, so a change to the template choice has to be
                        // made in both places.
                        Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting(null), ":vertical"),
                        Setters =
                        {
                            new global::Avalonia.Styling.Setter
                            {
                                Property = global::Avalonia.Controls.Primitives.TemplatedControl.TemplateProperty,
                                Value = new global::Avalonia.Markup.Xaml.Templates.ControlTemplate
                                {
                                    // VerticalTrackTemplate.Build supplies the vertical parts.
                                    // Styles below look up parts by name, such as SliderContainer,
                                    // PART_BackgroundButton, PART_ForegroundButton and the four
                                    // tick bars, so both templates need to use those names for the
                                    // state styles to reach them.
                                    Content = global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<global::Avalonia.Controls.Control>(VerticalTrackTemplate.Build, provider)
                                }
                            }
                        }
                    },
                    new global::Avalonia.Styling.Style
                    {
                        // Template(...) steps from the slider into its applied template, OfType
                        // and Name then narrow to the TickBar called LeftTickBar, and
                        // PropertyEquals requires a given TickPlacement on the slider. Or joins
                        // two such chains, so LeftTickBar is shown when TickPlacement is TopLeft
                        // or Outside.
                        Selector = global::Avalonia.Styling.Selectors.Or(
                            global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.PropertyEquals(global::Avalonia.Styling.Selectors.Nesting(null), global::RangeSlider.Avalonia.Controls.RangeSlider.TickPlacementProperty, global::Avalonia.Controls.TickPlacement.TopLeft)), typeof(global::Avalonia.Controls.TickBar)), "LeftTickBar"),
                            global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.PropertyEquals(global::Avalonia.Styling.Selectors.Nesting(null), global::RangeSlider.Avalonia.Controls.RangeSlider.TickPlacementProperty, global::Avalonia.Controls.TickPlacement.Outside)), typeof(global::Avalonia.Controls.TickBar)), "LeftTickBar")),
                        Setters =
                        {
                            new global::Avalonia.Styling.Setter
                            {
                                // These four styles only ever set IsVisible to true. When
                                // TickPlacement is None, none of them match, and no style in this
                                // theme changes the tick bars' visibility.
                                Property = global::Avalonia.Visual.IsVisibleProperty,
                                Value = true
                            }
                        }
                    },
                    new global::Avalonia.Styling.Style
                    {
                        // TopTickBar uses the same two conditions as LeftTickBar. With TopLeft,
                        // for example, both the left and top bars match, and only the one present
                        // in the applied template takes the value. This works because each
                        // orientation's template names its own bars.
                        Selector = global::Avalonia.Styling.Selectors.Or(
                            global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.PropertyEquals(global::Avalonia.Styling.Selectors.Nesting(null), global::RangeSlider.Avalonia.Controls.RangeSlider.TickPlacementProperty, global::Avalonia.Controls.TickPlacement.TopLeft)), typeof(global::Avalonia.Controls.TickBar)), "TopTickBar"),
                            global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.PropertyEquals(global::Avalonia.Styling.Selectors.Nesting(null), global::RangeSlider.Avalonia.Controls.RangeSlider.TickPlacementProperty, global::Avalonia.Controls.TickPlacement.Outside)), typeof(global::Avalonia.Controls.TickBar)), "TopTickBar")),
                        Setters =
                        {
                            new global::Avalonia.Styling.Setter
                            {
                                Property = global::Avalonia.Visual.IsVisibleProperty,
                                Value = true
                            }
                        }
                    },
                    new global::Avalonia.Styling.Style
                    {
                        // For the bottom and right bars the placement is BottomRight instead of
                        // TopLeft. With Outside, all four chains match, so both sides of the track
                        // show ticks.
                        Selector = global::Avalonia.Styling.Selectors.Or(
                            global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.PropertyEquals(global::Avalonia.Styling.Selectors.Nesting(null), global::RangeSlider.Avalonia.Controls.RangeSlider.TickPlacementProperty, global::Avalonia.Controls.TickPlacement.BottomRight)), typeof(global::Avalonia.Controls.TickBar)), "BottomTickBar"),
                            global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.PropertyEquals(global::Avalonia.Styling.Selectors.Nesting(null), global::RangeSlider.Avalonia.Controls.RangeSlider.TickPlacementProperty, global::Avalonia.Controls.TickPlacement.Outside)), typeof(global::Avalonia.Controls.TickBar)), "BottomTickBar")),
                        Setters =
                        {
                            new global::Avalonia.Styling.Setter
                            {
                                Property = global::Avalonia.Visual.IsVisibleProperty,
                                Value = true
                            }
                        }
                    },
                    new global::Avalonia.Styling.Style
                    {
                        // RightTickBar pairs with BottomTickBar in the same way that LeftTickBar
                        // pairs with TopTickBar. With BottomRight, only these two of the four
                        // styles match.
                        Selector = global::Avalonia.Styling.Selectors.Or(
                            global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.PropertyEquals(global::Avalonia.Styling.Selectors.Nesting(null), global::RangeSlider.Avalonia.Controls.RangeSlider.TickPlacementProperty, global::Avalonia.Controls.TickPlacement.BottomRight)), typeof(global::Avalonia.Controls.TickBar)), "RightTickBar"),
                            global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.PropertyEquals(global::Avalonia.Styling.Selectors.Nesting(null), global::RangeSlider.Avalonia.Controls.RangeSlider.TickPlacementProperty, global::Avalonia.Controls.TickPlacement.Outside)), typeof(global::Avalonia.Controls.TickBar)), "RightTickBar")),
                        Setters =
                        {
                            new global::Avalonia.Styling.Setter
                            {
                                Property = global::Avalonia.Visual.IsVisibleProperty,
                                Value = true
                            }
                        }
                    },
                    new global::Avalonia.Styling.Style
                    {
                        // Child styles under :pointerover apply only while the pointer is over the
                        // slider. They restyle three template parts, the container grid and the
                        // two track buttons, and leave the slider's own properties unchanged.
                        Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting(null), ":pointerover"),
                        Children =
                        {
                            new global::Avalonia.Styling.Style
                            {
                                // SliderContainer is a Grid, so its brush is set through
                                // Panel.BackgroundProperty rather than
                                // TemplatedControl.BackgroundProperty. The type test is OfType,
                                // which is exact, so the part must be a Grid for this to match.
                                Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Nesting(null)), typeof(global::Avalonia.Controls.Grid)), "SliderContainer"),
                                Setters =
                                {
                                    new global::Avalonia.Styling.Setter
                                    {
                                        Property = global::Avalonia.Controls.Panel.BackgroundProperty,
                                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension
                                        {
                                            ResourceKey = "SliderContainerBackgroundPointerOver"
                                        }.ProvideValue(provider)
                                    }
                                }
                            },
                            new global::Avalonia.Styling.Style
                            {
                                // PART_BackgroundButton gets the hover track fill. Here the
                                // selector goes through the template and matches a RepeatButton
                                // with exactly this name.
                                Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Nesting(null)), typeof(global::Avalonia.Controls.RepeatButton)), "PART_BackgroundButton"),
                                Setters =
                                {
                                    new global::Avalonia.Styling.Setter
                                    {
                                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty,
                                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension
                                        {
                                            ResourceKey = "SliderTrackFillPointerOver"
                                        }.ProvideValue(provider)
                                    }
                                }
                            },
                            new global::Avalonia.Styling.Style
                            {
                                // The value side of the track, PART_ForegroundButton, gets its own
                                // hover brush, so the filled and unfilled parts of the track can
                                // change separately.
                                Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Nesting(null)), typeof(global::Avalonia.Controls.RepeatButton)), "PART_ForegroundButton"),
                                Setters =
                                {
                                    new global::Avalonia.Styling.Setter
                                    {
                                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty,
                                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension
                                        {
                                            ResourceKey = "SliderTrackValueFillPointerOver"
                                        }.ProvideValue(provider)
                                    }
                                }
                            }
                        }
                    },
                    new global::Avalonia.Styling.Style
                    {
                        // The :pressed styles set the same three part properties as :pointerover.
                        // A press usually happens while the pointer is over the slider, so both
                        // blocks can match at once. The pressed block comes later in Children, so
                        // its values take effect on those shared properties.
                        Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting(null), ":pressed"),
                        Children =
                        {
                            new global::Avalonia.Styling.Style
                            {
                                // While :pressed is active, the container grid background switches
                                // to the pressed resource, which replaces the hover brush set
                                // above.
                                Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Nesting(null)), typeof(global::Avalonia.Controls.Grid)), "SliderContainer"),
                                Setters =
                                {
                                    new global::Avalonia.Styling.Setter
                                    {
                                        Property = global::Avalonia.Controls.Panel.BackgroundProperty,
                                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension
                                        {
                                            ResourceKey = "SliderContainerBackgroundPressed"
                                        }.ProvideValue(provider)
                                    }
                                }
                            },
                            new global::Avalonia.Styling.Style
                            {
                                // The pressed value fill for PART_ForegroundButton is listed
                                // before the background button here, the reverse of the hover
                                // block. Order only matters between styles that set the same
                                // property on the same part, and these two target different parts.
                                Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Nesting(null)), typeof(global::Avalonia.Controls.RepeatButton)), "PART_ForegroundButton"),
                                Setters =
                                {
                                    new global::Avalonia.Styling.Setter
                                    {
                                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty,
                                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension
                                        {
                                            ResourceKey = "SliderTrackValueFillPressed"
                                        }.ProvideValue(provider)
                                    }
                                }
                            },
                            new global::Avalonia.Styling.Style
                            {
                                // The unfilled track also changes when pressed. Without this
                                // style, the hover brush would stay on PART_BackgroundButton
                                // during a press.
                                Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Nesting(null)), typeof(global::Avalonia.Controls.RepeatButton)), "PART_BackgroundButton"),
                                Setters =
                                {
                                    new global::Avalonia.Styling.Setter
                                    {
                                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty,
                                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension
                                        {
                                            ResourceKey = "SliderTrackFillPressed"
                                        }.ProvideValue(provider)
                                    }
                                }
                            }
                        }
                    },
                    new global::Avalonia.Styling.Style
                    {
                        // The :disabled styles follow the :pointerover and :pressed blocks. If the
                        // slider is disabled while one of those also matches, the disabled brushes
                        // for the two track buttons take effect. The :disabled block does not
                        // touch SliderContainer, so any hover or pressed container brush would
                        // remain.
                        Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting(null), ":disabled"),
                        Children =
                        {
                            new global::Avalonia.Styling.Style
                            {
                                // Disabled value fill for PART_ForegroundButton. The selector has
                                // the same shape as the hover and pressed ones, so only the
                                // resource key differs.
                                Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Nesting(null)), typeof(global::Avalonia.Controls.RepeatButton)), "PART_ForegroundButton"),
                                Setters =
                                {
                                    new global::Avalonia.Styling.Setter
                                    {
                                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty,
                                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension
                                        {
                                            ResourceKey = "SliderTrackValueFillDisabled"
                                        }.ProvideValue(provider)
                                    }
                                }
                            },
                            new global::Avalonia.Styling.Style
                            {
                                // Disabled unfilled track. PART_BackgroundButton is restyled here
                                // like the value side.
                                Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Nesting(null)), typeof(global::Avalonia.Controls.RepeatButton)), "PART_BackgroundButton"),
                                Setters =
                                {
                                    new global::Avalonia.Styling.Setter
                                    {
                                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty,
                                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension
                                        {
                                            ResourceKey = "SliderTrackFillDisabled"
                                        }.ProvideValue(provider)
                                    }
                                }
                            },
                            new global::Avalonia.Styling.Style
                            {
                                // This has no Name step, so it matches every Thumb in the
                                // template, whatever it is called. A template with several thumbs,
                                // such as a lower and an upper one, gets the disabled background
                                // on all of them.
                                Selector = global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Nesting(null)), typeof(global::Avalonia.Controls.Primitives.Thumb)),
                                Setters =
                                {
                                    new global::Avalonia.Styling.Setter
                                    {
                                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty,
                                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension
                                        {
                                            ResourceKey = "SliderThumbBackgroundDisabled"
                                        }.ProvideValue(provider)
                                    }
                                }
                            },
                            new global::Avalonia.Styling.Style
                            {
                                // Likewise, this matches every TickBar in the template regardless
                                // of name. The tick colour changes for all four bars, including
                                // hidden ones, while the slider is disabled.
                                Selector = global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Nesting(null)), typeof(global::Avalonia.Controls.TickBar)),
                                Setters =
                                {
                                    new global::Avalonia.Styling.Setter
                                    {
                                        // TickBar draws its ticks with FillProperty, not
                                        // Background, which is why the disabled tick colour is set
                                        // through this property.
                                        Property = global::Avalonia.Controls.TickBar.FillProperty,
                                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension
                                        {
                                            ResourceKey = "SliderTickBarFillDisabled"
                                        }.ProvideValue(provider)
                                    }
                                }
                            }
                        }
                    },
                    new global::Avalonia.Styling.Style
                    {
                        // The :error block is the last child. When the slider is both disabled and
                        // in error, its Thumb background wins over the disabled Thumb background,
                        // because both set the same property on the same parts.
                        Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting(null), ":error"),
                        Setters =
                        {
                            new global::Avalonia.Styling.Setter
                            {
                                // Sets the slider's own Foreground, overriding the
                                // SliderTrackValueFill setter at the top of the theme while the
                                // pseudo-class holds.
                                Property = global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty,
                                Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension
                                {
                                    ResourceKey = "SystemControlErrorTextForegroundBrush"
                                }.ProvideValue(provider)
                            }
                        },
                        Children =
                        {
                            new global::Avalonia.Styling.Style
                            {
                                // As with the disabled rule, there is no Name step, so every Thumb
                                // in the template takes the error brush.
                                Selector = global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Nesting(null)), typeof(global::Avalonia.Controls.Primitives.Thumb)),
                                Setters =
                                {
                                    new global::Avalonia.Styling.Setter
                                    {
                                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty,
                                        Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension
                                        {
                                            // The thumbs reuse the same error text brush key as
                                            // the slider's Foreground, so the thumbs and the
                                            // foreground show the same colour while in error.
                                            ResourceKey = "SystemControlErrorTextForegroundBrush"
                                        }.ProvideValue(provider)
                                    }
                                }
                            }
                        }
                    }
                },
            };
        }
    }
}
#pragma warning restore CS0105
