/*
 * Serializable workflow state of a competition: active phase, announcement and publication
 * details, team rules, review and release data, closing checks, and lists of eligibility checks,
 * start slots, protests and phase changes. The constructor starts at phase 1 with status
 * NotPublished and empty lists, so entries can be added without null checks.
 */
using System;
using System.Collections.Generic;

namespace SchiesssportManagerW {
 [Serializable]
 public sealed partial class WPWorkflowState {
  public int ActivePhase { get; set; }
  public string Purpose { get; set; }
  public string Classes { get; set; }
  public int Capacity { get; set; }
  public string Roles { get; set; }
  public string EntryConditions { get; set; }
  public string EntryDeadline { get; set; }
  public string TeamRule { get; set; }
  /// <summary>
  /// Zero or less means unset: the team-rule Apply fills it from a draft, and Validate compares
  /// drafts against it only once it is set.
  /// </summary>
  public int TeamSize { get; set; }
  public int CountedScores { get; set; }
  public string Announcement { get; set; }
  public string AnnouncementVersion { get; set; }
  public DateTime? AnnouncementPublishedAt { get; set; }
  public string PublicationStatus { get; set; }
  public string ProtestProcedure { get; set; }
  public string ReviewBy { get; set; }
  public string ReviewNote { get; set; }
  public DateTime? ReleasedAt { get; set; }
  public string ReleaseFingerprint { get; set; }
  public bool CertificatesChecked { get; set; }
  public bool ArchiveChecked { get; set; }
  public string ClosingNote { get; set; }
  public List<WPEligibilityCheck> Eligibility { get; set; }
  public List<WPStartSlot> Schedule { get; set; }
  public List<WPProtest> Protests { get; set; }
  public List<WPPhaseChange> History { get; set; }
  public WPWorkflowState(){ActivePhase=1;PublicationStatus="NotPublished";Eligibility=new List<WPEligibilityCheck>();Schedule=new List<WPStartSlot>();Protests=new List<WPProtest>();History=new List<WPPhaseChange>();}
 }
}
