/*
 * Two payment sources, cash and card, with explicit values 0 and 1.
 */
namespace DradeNor;

public enum FundingSource
{
    Cash = 0,
    Card = 1
}
