/*
 * Fixed label lists for portfolio modes, filters and sort orders. The filters put two extra
 * entries before the four modes.
 */
namespace CaseTracker.App.ViewModels;

public static class PortfolioLabels
{
    public static string[] Modes { get; } = { "Не разобрано", "В работе", "Наблюдаю", "Архив" };
    public static string[] Filters { get; } = { "Актуальные", "Все дела", "Не разобрано", "В работе", "Наблюдаю", "Архив" };
    public static string[] Sorts { get; } = { "Обновление", "Заседание", "Суд", "Добавление" };
}
