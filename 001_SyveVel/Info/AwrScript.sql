-- Garnerix agent: the AWR report (text) of this database instance over the snapshots of the last 7 days.
-- Run by OracleDb.cs as: sqlplus.exe -S /@<db> as sysdba @"<install folder>\Info\AwrScript.sql", then "quit" on
-- standard input; what it prints is kept as the report (errors too). Needs the Diagnostics Pack (AWR).
set echo off feedback off verify off heading off pagesize 0 linesize 1500 trimout on
column dbid new_value dbid noprint
column inst_num new_value inst_num noprint
column begin_snap new_value begin_snap noprint
column end_snap new_value end_snap noprint
select d.dbid, i.instance_number inst_num from v$database d, v$instance i;
select min(snap_id) begin_snap, max(snap_id) end_snap from dba_hist_snapshot
 where dbid = &dbid and instance_number = &inst_num and begin_interval_time >= systimestamp - interval '7' day;
select output from table(dbms_workload_repository.awr_report_text(&dbid, &inst_num, &begin_snap, &end_snap));
