using Xunit;

// Тесты делят папку данных программы, реестр и процессы: по одному.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
