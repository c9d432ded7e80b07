using MelonLoader;

[assembly: MelonInfo(typeof(DradeNor.Main), "DradeNor", DradeNor.Main.VERSION, "DradeNor")]
[assembly: MelonGame]
