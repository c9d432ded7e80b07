using MelonLoader;

[assembly: MelonInfo(typeof(EnhancedDealers.Core), "Enhanced Dealers", "2.0.0", "pelvozo")]
[assembly: MelonGame]
