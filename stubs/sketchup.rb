#!/usr/bin/env ruby
# encoding: UTF-8
#
# Stand-in for SketchUp's Ruby host (SketchUp itself is a CAD program this machine lacks): only the
# API that the diagnostic's shim and report module call, and what an installed plugin needs to
# register. Installed by stubs/install-sketchup as ".../SketchUp <year>/SketchUp.exe" and run, it
# starts as SketchUp does: loads each *.rb in Plugins in sorted order, shows a file that fails to
# load on $stderr, runs the timers as they fall due and exits when none is left. Required as a
# library (ruby -r ./stubs/sketchup.rb file.rb) it only defines the API, so the file runs as if
# pasted into the Ruby Console.
require "fileutils"
require "tmpdir"

module Sketchup
  # The year of the "SketchUp 20XX" folder that the stand-in is installed in.
  YEAR = (File.basename(File.dirname(File.expand_path(__FILE__)))[/\ASketchUp (20\d\d)\z/, 1] || 2024).to_i
  @extensions = []

  def self.version
    "#{YEAR - 2000}.0.0"
  end

  def self.platform
    :platform_win
  end

  def self.os_language
    "uk"
  end

  def self.is_pro?
    false
  end

  def self.extensions
    @extensions
  end

  # The profile's folder under APPDATA, else under Mono's ApplicationData; nil when missing.
  def self.find_support_file(name)
    base = ENV["APPDATA"] || ENV["XDG_CONFIG_HOME"] || File.join(Dir.home, ".config")
    path = File.join(base, "SketchUp", "SketchUp #{YEAR}", "SketchUp", name)
    File.exist?(path) ? path : nil
  end

  def self.register_extension(ext, load_now)
    @extensions << ext
    ext.load_on_start = load_now
    if load_now
      require ext.path
      ext.loaded = true
    end
    true
  end
end

class SketchupExtension
  attr_accessor :name, :version, :path, :loaded, :load_on_start

  def initialize(name, path)
    @name = name
    @path = path
    @loaded = false
    @load_on_start = false
  end

  def loaded?
    @loaded
  end

  def load_on_start?
    @load_on_start
  end
end

module UI
  @timers = []

  def self.start_timer(seconds, repeat = false, &block)
    @timers << [Time.now + seconds, seconds, repeat, block]
    @timers.size
  end

  # Runs the timers as they fall due, until none is left.
  def self.run_timers
    until @timers.empty?
      timer = @timers.min_by(&:first)
      pause = timer[0] - Time.now
      sleep(pause) if pause > 0
      @timers.delete(timer)
      @timers << [Time.now + timer[1], timer[1], true, timer[3]] if timer[2]
      begin
        timer[3].call
      rescue Exception => e
        $stderr.write("Error: #{e.inspect}\n#{e.backtrace.join("\n")}\n")
      end
    end
  end

  class Menu
    def initialize
      @items = []
    end

    def add_item(label, &block)
      @items << [label, block]
      @items.size
    end
  end

  def self.menu(name)
    (@menus ||= {})[name] ||= Menu.new
  end

  class Toolbar
    attr_reader :name

    def initialize(name)
      @name = name
    end
  end

  class HtmlDialog
    STYLE_DIALOG = 0

    def initialize(options = {})
      @options = options
      @callbacks = {}
    end

    def set_html(html)
      @html = html
    end

    def add_action_callback(name, &block)
      @callbacks[name] = block
    end

    def execute_script(script)
      puts script
    end

    def center
    end

    # Writes the page to the temp folder in place of a window.
    def show
      path = File.join(Dir.tmpdir, "sketchup_dialog_#{object_id}.html")
      File.write(path, @html.to_s)
      puts "HtmlDialog: #{path}"
      true
    end
  end
end

if $PROGRAM_NAME == __FILE__
  # Windows always has LOCALAPPDATA; here it is Mono's LocalApplicationData.
  ENV["LOCALAPPDATA"] ||= ENV["XDG_DATA_HOME"] || File.join(Dir.home, ".local", "share")
  FileUtils.mkdir_p(ENV["LOCALAPPDATA"])
  plugins = Sketchup.find_support_file("Plugins")
  if plugins
    $LOAD_PATH.unshift(plugins)
    Dir.glob(File.join(plugins, "*.rb")).sort.each do |file|
      begin
        load file
      rescue Exception => e
        $stderr.write("Error Loading File #{file}\nError: #{e.inspect}\n#{e.backtrace.join("\n")}\n")
      end
    end
  end
  UI.run_timers
end
