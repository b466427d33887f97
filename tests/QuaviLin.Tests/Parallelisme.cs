// Les tests partagent l'environnement, l'écran et le stand-in : pas de parallélisme.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
