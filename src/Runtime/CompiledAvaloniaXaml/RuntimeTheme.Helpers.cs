/*
 * Supplies what RuntimeThemeBuilder builds its styles with: a service provider that answers
 * root-object, target and name-scope queries while objects are built, an accessor for
 * Setter.Value, the Avalonia XML namespace map, and one factory per theme brush. Context keeps a
 * stack of objects under construction through PushParent and PopParent, and a markup extension
 * sees the top entry as its target. Any query the context cannot answer goes to its static
 * providers and then to the parent provider.
 */
using Avalonia.Controls;
using Avalonia.Data.Core;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace CompiledAvaloniaXaml
{
    /// <summary>The service provider that the compiled theme builds its objects with.</summary>
    internal static class XamlIlContext
    {
        /// <summary>
        /// One instance serves as every interface it declares, which is why GetService can return
        /// the context itself. TTarget types only RootObject; the interface views return it as
        /// object.
        /// </summary>
        public sealed class Context<TTarget> : IServiceProvider, IRootObjectProvider, IProvideValueTarget,
            IAvaloniaXamlIlParentStackProvider, IUriContext
        {
            private readonly IServiceProvider? _parent;
            /// <summary>
            /// Extra service objects, searched in array order for any type that neither the context
            /// nor the name scope covers. The first instance of the requested type wins.
            /// </summary>
            private readonly object[] _staticProviders;
            private readonly List<object> _parents = new();

            public Context(IServiceProvider parent, object[] staticProviders, string baseUri)
            {
                _parent = parent;
                _staticProviders = staticProviders;
                BaseUri = new Uri(baseUri);
            }

            public TTarget? RootObject { get; set; }
            public object? IntermediateRoot { get; set; }
            /// <summary>The property a markup extension is providing a value for, while it does.</summary>
            public object? ProvideTargetProperty { get; set; }
            public NameScope AvaloniaNameScope { get; } = new();
            public Uri BaseUri { get; set; }

            object IRootObjectProvider.RootObject => RootObject!;
            object IRootObjectProvider.IntermediateRootObject => IntermediateRoot!;
            /// <summary>
            /// This is the innermost object being built. With nothing pushed, _parents[^1] throws
            /// ArgumentOutOfRangeException, so target lookups only work between a PushParent and
            /// its PopParent.
            /// </summary>
            object IProvideValueTarget.TargetObject => _parents[^1];
            object IProvideValueTarget.TargetProperty => ProvideTargetProperty!;

            /// <summary>The objects being built, innermost first, then those of the provider passed in.</summary>
            public IEnumerable<object> Parents =>
                Enumerable.Reverse(_parents).Concat((_parent?.GetService(typeof(IAvaloniaXamlIlParentStackProvider)) as IAvaloniaXamlIlParentStackProvider)?.Parents ?? []).ToArray();

            public void PushParent(object parent) => _parents.Add(parent);

            /// <summary>
            /// Pops must pair with pushes in reverse order. Popping an empty stack throws
            /// ArgumentOutOfRangeException, because Count - 1 is then -1.
            /// </summary>
            public void PopParent() => _parents.RemoveAt(_parents.Count - 1);

            /// <summary>
            /// Lookups go to the context itself, then the name scope, then the static providers,
            /// then the parent. For example, IProvideValueTarget returns this context and
            /// INameScope returns AvaloniaNameScope. A type that nobody offers gives null when
            /// there is no parent.
            /// </summary>
            public object? GetService(Type serviceType)
            {
                if (serviceType.IsInstanceOfType(this)) return this;
                if (serviceType == typeof(INameScope)) return AvaloniaNameScope;
                return _staticProviders.FirstOrDefault(serviceType.IsInstanceOfType) ?? _parent?.GetService(serviceType);
            }
        }
    }

    internal static class XamlIlHelpers
    {
        /// <summary>
        /// Each call builds a new accessor that reads and writes Setter.Value through casts and
        /// reports its type as object. A target that is not a Setter makes either accessor throw
        /// InvalidCastException.
        /// </summary>
        public static IPropertyInfo GetSetterValueProperty() =>
            new ClrPropertyInfo(nameof(Setter.Value), o => ((Setter)o).Value, (o, v) => ((Setter)o).Value = v, typeof(object));
    }

    internal static class RuntimeNamespaceProviders
    {
        /// <summary>
        /// The provider is created on the first read and stored in
        /// RuntimeNamespaceInfoProvider.Singleton, so every later read returns that same instance.
        /// </summary>
        public static IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton =>
            RuntimeThemeBuilder.RuntimeNamespaceInfoProvider.Singleton ??= new RuntimeThemeBuilder.RuntimeNamespaceInfoProvider();
    }

    public partial class RuntimeThemeBuilder
    {
        internal partial class RuntimeNamespaceInfoProvider
        {
            /// <summary>The CLR namespaces behind the Avalonia XML namespace that the theme uses.</summary>
            public IReadOnlyDictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>> XmlNamespaces => _xmlNamespaces ??=
                new Dictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>>
                {
                    ["https://github.com/avaloniaui"] = new[]
                    {
                        CreateNamespaceInfo("Avalonia", "Avalonia.Base"),
                        CreateNamespaceInfo("Avalonia.Media", "Avalonia.Base"),
                        CreateNamespaceInfo("Avalonia.Styling", "Avalonia.Base"),
                        CreateNamespaceInfo("Avalonia.Controls", "Avalonia.Controls"),
                    },
                };
        }
    }

    /// <summary>The theme's deferred brushes, in the order the theme adds them.</summary>
    internal static class XamlClosure_1
    {
        /// <summary>
        /// The argument is read as 0xAARRGGBB, so the leading FF in each value below makes every
        /// brush fully opaque.
        /// </summary>
        private static IImmutableSolidColorBrush Brush(uint argb) => new ImmutableSolidColorBrush(argb);

        /// <summary>
        /// Each Build_N ignores its service provider and returns a new immutable brush on every
        /// call.
        /// </summary>
        public static object Build_1(IServiceProvider _) => Brush(0xFF1B1E24);  // BgPrimary
        public static object Build_2(IServiceProvider _) => Brush(0xFF252A33);  // Surface
        public static object Build_3(IServiceProvider _) => Brush(0xFF2F3541);  // SurfaceMuted
        public static object Build_4(IServiceProvider _) => Brush(0xFF3C4350);  // Border
        public static object Build_5(IServiceProvider _) => Brush(0xFFE6E9EF);  // TextPrimary
        public static object Build_6(IServiceProvider _) => Brush(0xFF9AA3B2);  // TextSecondary
        public static object Build_7(IServiceProvider _) => Brush(0xFF3B82F6);  // Accent
        public static object Build_8(IServiceProvider _) => Brush(0xFF22C55E);  // Success
        public static object Build_9(IServiceProvider _) => Brush(0xFFF59E0B);  // Warn
        public static object Build_10(IServiceProvider _) => Brush(0xFFEF4444); // Danger
    }
}
