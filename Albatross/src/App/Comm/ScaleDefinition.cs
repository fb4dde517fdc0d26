namespace Albatross.App.Comm {
    /// <summary>
    /// A scale registered in the yard: how its indicator is connected, the name the
    /// screens show for it, and what it weighs.
    /// </summary>
    /// <param name="Id">Distinguishes this scale from the rest.</param>
    /// <param name="Name">The name the screens show it under.</param>
    /// <param name="Role">What it is wired to weigh. <see cref="ScaleRole.Ambas"/> takes entries and exits.</param>
    /// <param name="Settings">How the indicator is connected. See <see cref="IndicatorConnectionSettings"/>.</param>
    public sealed record ScaleDefinition(string Id, string Name, ScaleRole Role, IndicatorConnectionSettings Settings) {
            /// <summary>The scale's role, written out in full.</summary>
            public string RoleText => Role switch {
                ScaleRole.Ingreso => "Ingreso",
                ScaleRole.Egreso => "Egreso",
                _ => "Ingreso y egreso",
            };

            /// <summary>True when weighings on this scale add to stock.</summary>
            public bool TakesEntries => Role is ScaleRole.Ambas or ScaleRole.Ingreso;

            /// <summary>True when weighings on this scale take from stock.</summary>
            public bool TakesExits => Role is ScaleRole.Ambas or ScaleRole.Egreso;
        }
}
