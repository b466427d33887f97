namespace QuaviLin.Detections;

internal sealed record Signature(long Id, string Type, string Valeur);
