using Xunit;

// Las pruebas comparten el estado estático del programa (Config, Catalogo, Registro, Fuentes):
// van una detrás de otra.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
