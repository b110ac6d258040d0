-- Garnerix agent: the Statspack report of this database instance over the snapshots of the last 7 days.
-- Run by OracleDb.cs as: sqlplus.exe -S /@<db> as sysdba @"<install folder>\Info\StatsPackScript.sql", then "quit"
-- on standard input; what it prints is kept as the report (errors too). Statspack's batch mode (spdoc.txt): with
-- begin_snap, end_snap and report_name defined, spreport does not prompt. The report is spooled to NUL (Windows'
-- null device): the agent keeps what is printed.
set echo off feedback off verify off heading off pagesize 0
alter session set current_schema = perfstat;
column begin_snap new_value begin_snap noprint
column end_snap new_value end_snap noprint
select min(snap_id) begin_snap, max(snap_id) end_snap from stats$snapshot
 where dbid = (select dbid from v$database) and instance_number = (select instance_number from v$instance)
   and snap_time >= sysdate - 7;
define report_name = NUL
@?/rdbms/admin/spreport
