namespace AntennaCore.Propagation;

/// <summary>The Okumura-Hata environment, in the order of the designer's list.</summary>
public enum HataArea { Open, Suburban, SmallCity, LargeCity }
