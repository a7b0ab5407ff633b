/*
 * Summary of one cash register's day, holding its open state, opening amount, deposits,
 * withdrawals, cash sales and balance.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyreLia.Models;
using SyreLia.Services;

namespace SyreLia.ViewModels;

/// <summary>
/// A plain data holder with no logic; Balance is set from outside, not computed here.
/// </summary>
public sealed class CashRegisterSummary
{
    public long RegisterId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool IsDayOpen { get; set; }
    public DateTime? OpenedAt { get; set; }
    public decimal OpeningAmount { get; set; }
    public decimal Deposits { get; set; }
    public decimal Withdrawals { get; set; }
    public decimal CashSales { get; set; }
    public decimal Balance { get; set; }
}
